/*
 * A not-found error with a fixed message, which the web pipeline answers with status 404.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public class UserNotFoundException() : NotFoundException("User could not be found.");
}
