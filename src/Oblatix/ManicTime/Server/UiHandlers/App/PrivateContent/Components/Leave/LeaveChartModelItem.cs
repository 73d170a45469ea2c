using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Leave
{
    /// <summary>A day of the leave chart: a leave day (with its leave type) or a weekend / work-free day.</summary>
    public record LeaveChartModelItem(DateOnly Date, DayWorkTypeInfoViewModel DayWorkTypeInfo, string? LeaveTypeName = null);
}
