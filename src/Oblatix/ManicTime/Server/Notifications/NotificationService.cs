namespace Oblatix.ManicTime.Server.Notifications
{
    /// <summary>Notifications to users; UserService takes it, nothing in this server sends one yet.</summary>
    public class NotificationService;
}
