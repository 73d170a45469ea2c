/*
 * The three day kinds; DayWorkTypeInfoModel.Create picks one per day.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay
{
    public enum DayWorkType
    {
        WorkDay,
        Weekend,
        WorkFreeDay
    }
}
