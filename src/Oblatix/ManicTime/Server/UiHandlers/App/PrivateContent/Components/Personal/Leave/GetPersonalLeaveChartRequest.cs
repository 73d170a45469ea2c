/*
 * Builds a one-year leave chart for a general user. The handler turns the requested year into an
 * inclusive 1 January to 31 December range and loads that year's leaves. It filters the configured
 * work-free and additional work days to the range and hands everything to a factory that produces
 * header and item rows. It then appends an item for each weekend or work-free day, re-creating its
 * own range service and settings snapshot for that step.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Ui;
using System.Linq;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

[UiRequest(UiRequestAccess.GeneralUser)]
public record GetPersonalLeaveChartRequest(int Year) : IRequest<GetPersonalLeaveChartResponse>;

public record GetPersonalLeaveChartResponse(LeaveChartHeaderItem[] HeaderItems, LeaveChartModelItem[] Items);



public class GetPersonalLeaveChartRequestHandler(
    LeaveService leaveService,
    GlobalAppSettings appSettings,
    RangeServiceProvider rangeServiceProvider) : IRequestHandler<GetPersonalLeaveChartRequest, GetPersonalLeaveChartResponse>
{

    private readonly LeaveService _leaveService = leaveService;
    private readonly GlobalAppSettings _appSettings = appSettings;
    private readonly RangeServiceProvider _rangeServiceProvider = rangeServiceProvider;
    public async Task<GetPersonalLeaveChartResponse> Handle(GetPersonalLeaveChartRequest request, CancellationToken cancellationToken)
    {
        // A Year of 0 selects the current UTC year; both bounds are inclusive.
        var from = new DateOnly(request.Year == 0 ? DateTime.UtcNow.Year : request.Year, 1, 1);
        var to = new DateOnly(request.Year == 0 ? DateTime.UtcNow.Year : request.Year, 12, 31);

        var rangeService = _rangeServiceProvider.Create();
        // Only the year is passed, so the leave query is not narrowed to the from/to dates here.
        var allLeaves = await _leaveService.GetWithUserAsync(from.Year, false, cancellationToken).ConfigureAwait(false);

        var settings = _appSettings.GetSnapshot();

        // Both maps are keyed by date and cut to the same inclusive range, so the factory never
        // sees days outside the year.
        var workFreeDays = settings.GetWorkFreeDays().Where(a => from <= a.Key && a.Key <= to).ToDictionary();
        var additionalWorkDays = settings.GetAdditionalWorkDays().Where(a => from <= a.Key && a.Key <= to).ToDictionary();

        var response = GetPersonalLeaveChartResponseFactory.Create(allLeaves, rangeService,
            from, to, workFreeDays, additionalWorkDays);

        var weekends = GetWeekendsAndWorkFreeDays(from, to);
        // Weekend and work-free items are appended after the factory's items rather than merged
        // with them.
        response = response with { Items = [.. response.Items, .. weekends] };
        return response;
    }

    private LeaveChartModelItem[] GetWeekendsAndWorkFreeDays(DateOnly from, DateOnly to)
    {

        var rangeService = _rangeServiceProvider.Create();
        var weekends = rangeService.GetWeekendDays(from, to);

        var settings = _appSettings.GetSnapshot();


        var workFreeDays = settings.GetWorkFreeDays().Where(a => from <= a.Key && a.Key <= to).ToDictionary();
        var additionalWorkDays = settings.GetAdditionalWorkDays().Where(a => from <= a.Key && a.Key <= to).ToDictionary();

        // Union keeps each date once, so a Saturday that is also a configured work-free day yields
        // a single item, with its weekend flag passed to Create.
        var items = weekends.Union(workFreeDays.Keys).Select(a => (Day: a, Model: DayWorkTypeInfoModel.Create(a, workFreeDays, additionalWorkDays, a.IsWeekend())));
        return [.. items.Select(a => new LeaveChartModelItem(a.Day, DayWorkTypeInfoViewModel.CreateFromModel(a.Model)))];

    }
}
