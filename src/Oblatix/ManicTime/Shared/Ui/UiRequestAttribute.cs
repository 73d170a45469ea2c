namespace Oblatix.ManicTime.Shared.Ui
{
    /// <summary>Marks a request that the UI may send to ui-api/request/{name}, and who may send it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class UiRequestAttribute(UiRequestAccess access) : Attribute
    {
        public UiRequestAccess Access { get; } = access;
    }
}
