namespace Oblatix.ManicTime.Shared.Users
{
    /// <param name="Existed">True when the user was found, false when it was just created.</param>
    public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);
}
