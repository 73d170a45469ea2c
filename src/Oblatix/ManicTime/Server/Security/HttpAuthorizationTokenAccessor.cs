using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>The token of the user signed in on the current request (from the sign-in cookie's claims).</summary>
    public class HttpAuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor) : IAuthorizationTokenAccessor
    {
        public AuthorizationToken Token
        {
            get
            {
                var user = httpContextAccessor.HttpContext?.User;
                return new AuthorizationToken(
                    int.TryParse(user?.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0,
                    user?.Identity?.Name ?? "",
                    user?.FindAll(ClaimTypes.Role).Select(c => c.Value).ToArray() ?? []);
            }
        }
    }
}
