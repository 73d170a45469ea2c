/*
 * Serves the tracker deployment settings to admins under ui-api/setup. Each action carries its own
 * Authorize attribute and asserts the CreateSetup permission. Get returns the stored deployment
 * content after PreparePassword, and Post sends the same content as a downloadable JSON file.
 * CheckUser tests a client account in one of two ways. For any authentication type other than
 * "ManicTime", it checks Windows credentials through a PrincipalContext. Otherwise, it looks the
 * user up in the user database.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // This passes true, while CheckUser passes false before reading the stored server
        // password.
        DeploymentFileHelper.PreparePassword(deploymentFile, true);
        return deploymentFile;
    }

    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(
        string clientUsername,
        string clientPassword,
        bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        // An empty or null username is rejected before any settings or database access.
        if (string.IsNullOrEmpty(clientUsername))
            return ClientValidStatus.Invalid;

        try
        {
            var appSettings = _globalAppSettings.GetSnapshot();
            if (appSettings.AuthenticationType() != "ManicTime")
            {
                var domainAndUsername = clientUsername.Split('\\');
                if (domainAndUsername.Length != 2)
                    return ClientValidStatus.Invalid;
                if (!updateClientPassword)
                {
                    var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    DeploymentFileHelper.PreparePassword(deploymentFile, false);
                    // If the deployment content or its Server is null, the password checked
                    // becomes null.
                    clientPassword = deploymentFile?.Server?.Password;
                }
                return CheckWindowsUser(domainAndUsername[0], domainAndUsername[1], clientPassword)
                    ? ClientValidStatus.OK
                    : ClientValidStatus.InvalidUser;
            }

            // Only the key is lowercased, so the lookup is case-insensitive on the input side.
            var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
            if (allUsers.Length == 0)
                return ClientValidStatus.Invalid;

            // If more than one matching user has no LockSecret, SingleOrDefault throws, and the
            // catch below turns that into Invalid.
            var user = allUsers.SingleOrDefault(a => a.LockSecret == null);
            // Users were found but all of them carry a LockSecret, so the account is reported as
            // inactive rather than unknown.
            return user == null ? ClientValidStatus.InactiveUser : ClientValidStatus.OK;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string clientDomain, string clientUsername, string clientPassword)
    {
        // A domain part equal to this machine's name, compared without regard to case, selects the
        // local machine store instead of the domain.
        var contextType = clientDomain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;
        try
        {
            using var context = new PrincipalContext(contextType, clientDomain);
            return context.ValidateCredentials(clientUsername, clientPassword);
        }
        catch (Exception exc)
        {
            // A failure to reach the store or to validate is logged and counted as bad
            // credentials, which CheckUser reports as InvalidUser.
            _logger.LogError(exc, "Error checking Windows user {user}", clientUsername);
            return false;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        Response.ContentType = Shared.Http.MediaTypes.ApplicationJson;
        // The attachment header makes the browser save the response as
        // ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
        // Missing content or a missing Server section is created empty so the Url and _override
        // can still be written.
        var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new();
        var server = deploymentFile.Server ?? (deploymentFile.Server = new());
        server.Url ??= $"{Request.Scheme}://{Request.Host}";
        // Every download carries _override set to "forbid", whatever was stored.
        deploymentFile._override = "forbid";
        // Null properties are omitted, and names are written in camelCase, indented.
        return Json(deploymentFile, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }
}
