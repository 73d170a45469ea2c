using Oblatix.ManicTime.Server.WorkFreeDays;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay
{
    /// <summary>What kind of day a day is, with the name of its work-free or additional work day.</summary>
    public record DayWorkTypeInfoModel(DayWorkType Type, string? Name)
    {
        /// <summary>An additional work day is a work day even on a weekend or work-free day; a work-free day wins over a weekend.</summary>
        public static DayWorkTypeInfoModel Create(DateOnly day, Dictionary<DateOnly, WorkFreeDay> workFreeDays,
            Dictionary<DateOnly, AdditionalWorkDay> additionalWorkDays, bool isWeekend)
        {
            if (additionalWorkDays.TryGetValue(day, out var additionalWorkDay))
                return new(DayWorkType.WorkDay, additionalWorkDay.Name);
            if (workFreeDays.TryGetValue(day, out var workFreeDay))
                return new(DayWorkType.WorkFreeDay, workFreeDay.Name);
            return new(isWeekend ? DayWorkType.Weekend : DayWorkType.WorkDay, null);
        }
    }
}
