namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Leave
{
    /// <summary>A month column of the leave chart.</summary>
    public record LeaveChartHeaderItem(string Name, DateOnly From, DateOnly To);
}
