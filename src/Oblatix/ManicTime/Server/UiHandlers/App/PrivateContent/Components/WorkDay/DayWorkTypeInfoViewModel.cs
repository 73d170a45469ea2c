namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay
{
    /// <summary>The day kind as the browser gets it: "WorkDay", "Weekend" or "WorkFreeDay", and the day's name.</summary>
    public record DayWorkTypeInfoViewModel(string Type, string? Name)
    {
        public static DayWorkTypeInfoViewModel CreateFromModel(DayWorkTypeInfoModel model) => new(model.Type.ToString(), model.Name);
    }
}
