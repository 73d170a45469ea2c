/*
 * Signs a local user in with a cookie. A missing or empty user name gets 400, and a name and
 * password the user service finds no user for get 401. A match gets a cookie principal holding the
 * user's id, name and roles.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime
{
    [Route("ui-api/login")]
    public class LoginController(UserService userService) : Controller
    {
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] LoginViewModel viewModel, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(viewModel?.Username))
                return BadRequest();

            // A missing password is checked as the empty string.
            var user = await userService.GetAsync(new LocalUser(viewModel.Username, viewModel.Password ?? ""), cancellationToken).ConfigureAwait(false);
            if (user == null)
                return Unauthorized();

            // Each role becomes its own Role claim, so role checks on later requests read them
            // from the cookie.
            var identity = new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(ClaimTypes.Name, user.Username), .. user.Roles.Select(r => new Claim(ClaimTypes.Role, r))],
                CookieAuthenticationDefaults.AuthenticationScheme);
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity)).ConfigureAwait(false);
            return Ok();
        }
    }

    public record LoginViewModel(string? Username, string? Password);
}
