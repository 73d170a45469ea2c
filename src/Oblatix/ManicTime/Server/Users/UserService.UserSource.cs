/*
 * Lets the user service create a user source, a new ManicTimeUser built from a name, credentials
 * and secrets.
 */
using System;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public IUserSource CreateUserSource(
            String username, String displayName = null,
            String password = null, String token = null,
            String cookieSecret = null, String lockSecret = null, String passwordResetSecret = null)
        {
            // Arguments pass through unchanged and in order, and omitted ones arrive as null.
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }
    }
}
