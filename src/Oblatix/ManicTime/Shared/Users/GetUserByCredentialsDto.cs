/*
 * Username and credentials for a login lookup; Credentials must be set before use.
 */
using Oblatix.ManicTime.Shared.Authentification;

namespace Oblatix.ManicTime.Shared.Users
{
    public record GetUserByCredentialsDto
    {
        public string Username { get; init; } = "";
        public PasswordCredentials Credentials { get; init; } = null!;
    }
}
