/*
 * Access level enum whose only value is None.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public enum AvalaraAccessLevel
    {
        None
    }
}
