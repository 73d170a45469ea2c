/*
 * Builds the personal leave chart for a date range. It makes one header per calendar month the
 * range touches, clipped to the range, and one item per day of each leave that falls inside the
 * range. Each day item carries its day kind from DayWorkTypeInfoModel.Create, using the weekend
 * days from RangeService and the work-free and additional work day dictionaries, and the leave
 * type's name.
 */
using System.Globalization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.ManicTime.Server.WorkFreeDays;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave
{
    public static class GetPersonalLeaveChartResponseFactory
    {
        /// <summary>A header item per month and an item per leave day from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public static GetPersonalLeaveChartResponse Create(LeaveWithUser[] leaves, RangeService rangeService, DateOnly from, DateOnly to,
            Dictionary<DateOnly, WorkFreeDay> workFreeDays, Dictionary<DateOnly, AdditionalWorkDay> additionalWorkDays)
        {
            var weekendDays = rangeService.GetWeekendDays(from, to).ToHashSet();
            var firstMonth = new DateOnly(from.Year, from.Month, 1);
            // Both end months count: from the 20th of one month to the 5th of the month two later
            // gives 0*12 + 2 + 1 = 3 headers, the first starting on the 20th and the last ending
            // on the 5th; a reversed range gives none.
            var headerItems = Enumerable.Range(0, Math.Max(0, (to.Year - from.Year) * 12 + to.Month - from.Month + 1))
                .Select(firstMonth.AddMonths)
                .Select(a => new LeaveChartHeaderItem(a.ToString("MMMM", CultureInfo.InvariantCulture), Max(a, from), Min(a.AddMonths(1).AddDays(-1), to)));
            // Each leave is clipped to the range, and overlapping leaves each add their own item
            // for a shared day.
            var items = leaves.SelectMany(leave => Days(Max(leave.Leave.From, from), Min(leave.Leave.To, to))
                .Select(day => new LeaveChartModelItem(day,
                    DayWorkTypeInfoViewModel.CreateFromModel(DayWorkTypeInfoModel.Create(day, workFreeDays, additionalWorkDays, weekendDays.Contains(day))),
                    leave.Leave.LeaveTypeName)));
            return new GetPersonalLeaveChartResponse([.. headerItems], [.. items]);
        }

        /// <summary>
        /// Both ends are included: equal dates yield one day, and an end before the start yields
        /// none.
        /// </summary>
        private static IEnumerable<DateOnly> Days(DateOnly from, DateOnly to) =>
            Enumerable.Range(0, Math.Max(0, to.DayNumber - from.DayNumber + 1)).Select(from.AddDays);

        private static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;

        private static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;
    }
}
