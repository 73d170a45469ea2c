/*
 * Checks the personal leave chart handler and leave cleanup through services built on a temporary
 * data folder. ChartAsync writes holiday settings and stores leaves as documents before resolving
 * the handler. The tests then read back which days carry a leave and what kind of day each one is.
 * The deployment password test calls CreateServices only for its setup and discards the provider.
 */
using Oblatix.ManicTime.Shared.LeaveOfAbsence;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Storage;
using Xunit;

namespace ManicTimeServer.Tests;

public class LeaveChartTests
{
    /// <summary>
    /// 2024-12-25 is both a work-free day and an additional work day, which shows that the
    /// additional work day wins; 2024-06-08 is a Saturday.
    /// </summary>
    private const string Settings = """
        { "WorkFreeDays": { "2024-05-01": { "Name": "Labour day" }, "2024-12-25": { "Name": "Christmas" } },
          "AdditionalWorkDays": { "2024-06-08": { "Name": "Make-up day" }, "2024-12-25": { "Name": "Open" } } }
        """;

    /// <summary>
    /// The settings file is written after the services are created but before the handler runs.
    /// Each leave is saved under LeaveService.Kind, keyed by the text of its Id, and then the chart
    /// is asked for the given year.
    /// </summary>
    private static async Task<GetPersonalLeaveChartResponse> ChartAsync(int userId, int year, params Leave[] leaves)
    {
        var services = TestHost.CreateServices(out var dataDir, TestHost.User(userId));
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, "ServerSettings.json"), Settings);
        var store = services.GetRequiredService<DocumentStore>();
        foreach (var leave in leaves)
            await store.SaveAsync(LeaveService.Kind, leave.Id.ToString(), leave, CancellationToken.None);
        var handler = services.GetRequiredService<IRequestHandler<GetPersonalLeaveChartRequest, GetPersonalLeaveChartResponse>>();
        return await handler.Handle(new GetPersonalLeaveChartRequest(year), CancellationToken.None);
    }

    /// <summary>
    /// Looks only at items without a leave type, so a day is judged by its day-type item. It
    /// returns null when the day has no such item (an ordinary work day) and throws if there are
    /// two.
    /// </summary>
    private static string? TypeOf(GetPersonalLeaveChartResponse chart, string day) =>
        chart.Items.Where(a => a.Date == DateOnly.Parse(day) && a.LeaveTypeName == null).Select(a => a.DayWorkTypeInfo.Type).SingleOrDefault();

    [Fact]
    public async Task ChartHoldsTheUsersLeaveDaysWeekendsAndWorkFreeDays()
    {
        // Leave 2 runs from 2023-12-30 to 2024-01-01, so only 1 January falls in the 2024 chart;
        // leave 3 belongs to user 8 and is left out. That gives four leave days: 1 January and 4–6
        // March.
        var chart = await ChartAsync(7, 2024,
            new Leave(1, 7, new(2024, 3, 4), new(2024, 3, 6), "Vacation"),
            new Leave(2, 7, new(2023, 12, 30), new(2024, 1, 1), "Sick"),
            new Leave(3, 8, new(2024, 3, 11), new(2024, 3, 11), "Vacation"));

        var leaveDays = chart.Items.Where(a => a.LeaveTypeName != null).ToArray();
        Assert.Equal(["2024-01-01", "2024-03-04", "2024-03-05", "2024-03-06"],
            leaveDays.Select(a => a.Date.ToString("yyyy-MM-dd")).Order().ToArray());
        Assert.Equal("Sick", leaveDays.Single(a => a.Date == new DateOnly(2024, 1, 1)).LeaveTypeName);
        // There is one header item per month; the second ends on 29 February because 2024 is a
        // leap year.
        Assert.Equal(12, chart.HeaderItems.Length);
        Assert.Equal(new DateOnly(2024, 2, 29), chart.HeaderItems[1].To);

        Assert.Equal("Weekend", TypeOf(chart, "2024-01-06"));
        Assert.Equal("WorkFreeDay", TypeOf(chart, "2024-05-01"));
        Assert.Equal("Labour day", chart.Items.Single(a => a.Date == new DateOnly(2024, 5, 1)).DayWorkTypeInfo.Name);
        Assert.Equal("WorkDay", TypeOf(chart, "2024-06-08")); // a Saturday made a work day
        Assert.Equal("WorkDay", TypeOf(chart, "2024-12-25")); // an additional work day wins over a work-free day
        // 7 March 2024 is a Thursday with no holiday, so it has no day-type item.
        Assert.Null(TypeOf(chart, "2024-03-07"));
    }

    [Fact]
    public async Task YearZeroAnswersForTheCurrentYear()
    {
        // Year 0 stands for the current year, which is taken here from DateTime.UtcNow.
        var year = DateTime.UtcNow.Year;
        var chart = await ChartAsync(7, 0, new Leave(1, 7, new(year, 1, 2), new(year, 1, 2), "Vacation"));

        Assert.Equal(new DateOnly(year, 1, 1), chart.HeaderItems[0].From);
        Assert.Contains(chart.Items, a => a.Date == new DateOnly(year, 1, 2) && a.LeaveTypeName == "Vacation");
    }

    [Fact]
    public async Task UserWithoutLeavesGetsOnlyWeekendAndWorkFreeItems()
    {
        // User 9 has no leaves; the only leave belongs to user 7.
        var chart = await ChartAsync(9, 2024, new Leave(1, 7, new(2024, 3, 4), new(2024, 3, 6), "Vacation"));

        Assert.All(chart.Items, a => Assert.Null(a.LeaveTypeName));
        var types = chart.Items.GroupBy(a => a.DayWorkTypeInfo.Type).ToDictionary(a => a.Key, a => a.Count());
        // 2024 has 104 weekend days, one of them made a work day; 2 work-free days, one of them made a work day
        Assert.Equal(new Dictionary<string, int> { ["Weekend"] = 103, ["WorkFreeDay"] = 1, ["WorkDay"] = 2 }, types);
    }

    [Fact]
    public async Task RemovesLeavesOfDeletedUsers()
    {
        // Leaves are saved for users 7 and 8 and the call is given 7 and 9. Only the leave of a
        // user in the list survives: user 8's leave goes, user 7's stays, and 9, which has no
        // leave, changes nothing.
        var services = TestHost.CreateServices(out _, TestHost.Admin);
        var store = services.GetRequiredService<DocumentStore>();
        await store.SaveAsync(LeaveService.Kind, "1", new Leave(1, 7, new(2024, 3, 4), new(2024, 3, 4), "Vacation"), CancellationToken.None);
        await store.SaveAsync(LeaveService.Kind, "2", new Leave(2, 8, new(2024, 3, 4), new(2024, 3, 4), "Vacation"), CancellationToken.None);

        await services.GetRequiredService<LeaveService>().RemoveUserReferencesForDeletedUsersAsync([7, 9], CancellationToken.None);

        Assert.Equal([7], (await store.GetAllAsync<Leave>(LeaveService.Kind, CancellationToken.None)).Select(a => a.UserId));
    }

    [Fact]
    public void DeploymentPasswordIsHiddenForDisplayAndGivenInClearOtherwise()
    {
        TestHost.CreateServices(out _);
        // A local function gives each call a fresh DTO with a newly encrypted password, because
        // PreparePassword changes the object it is given.
        DeploymentFileDto File() => new() { Server = new() { Url = "http://server", Password = CipherEngine.Encrypt("secret") } };

        var shown = File();
        // true clears the password for display and false turns it back into clear text; a null DTO
        // is accepted without throwing.
        DeploymentFileHelper.PreparePassword(shown, true);
        var clear = File();
        DeploymentFileHelper.PreparePassword(clear, false);

        Assert.Null(shown.Server!.Password);
        Assert.Equal("secret", clear.Server!.Password);
        DeploymentFileHelper.PreparePassword(null, false);
    }
}
