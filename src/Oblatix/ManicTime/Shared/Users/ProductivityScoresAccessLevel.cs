/*
 * Levels of access to productivity scores that a server user can hold.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public enum ProductivityScoresAccessLevel
    {
        None,
        ViewAndEditScoresWithoutValues
    }
}
