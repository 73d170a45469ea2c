namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>Scopes that run as a given user; UserService takes it, nothing in this server opens one yet.</summary>
    public interface IUserContextScopeFactory;
}
