namespace Oblatix.ManicTime.Shared.Ui
{
    public enum UiRequestAccess
    {
        /// <summary>Any signed-in user.</summary>
        GeneralUser,
        /// <summary>A user allowed to edit timelines.</summary>
        Write
    }
}
