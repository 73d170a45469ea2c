using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance
{
    /// <summary>Day ranges of the reports.</summary>
    public class RangeService
    {
        /// <summary>The Saturdays and Sundays from one day to another (both included).</summary>
        public IEnumerable<DateOnly> GetWeekendDays(DateOnly from, DateOnly to) =>
            Enumerable.Range(0, Math.Max(0, to.DayNumber - from.DayNumber + 1)).Select(from.AddDays).Where(a => a.IsWeekend());
    }
}
