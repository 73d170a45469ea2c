/*
 * Serves the admin license settings UI under ui-api/license. A GET returns the stored license, a
 * check GET validates a name and key without saving them, and a POST stores either a named key or
 * the empty trial key. Each action first requires the caller's token to allow EditSettings. The
 * read actions return null or LicenseCheckResult.Null when that check fails, while Post calls
 * AssertAuthorized instead.
 */
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseCatalog _licenseDataProvider;
        private readonly LicenseLoader _licenseReader;
        private readonly LicenseSettingsUpdater _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// GetRequiredService throws if LicenseCatalog, LicenseSettingsUpdater or LicenseLoader is
        /// not registered, so construction fails rather than leaving a null field.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseCatalog>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseSettingsUpdater>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _licenseReader = serviceProvider.GetRequiredService<LicenseLoader>();
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel Get()
        {
            // An unauthorized caller gets null rather than an error, the same result as when no
            // license is stored.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return null;

            var license = _licenseReader.GetLicense();
            if (license == null)
                return null;

            // Open-source keys are reported as "trial" with only the seat count, so name, key,
            // expiry and edition stay null.
            if (license.Key.KeyType == KeyKind.OpenSource)
                return new LicenseViewModel
                       {
                           LicenseType = "trial",
                           Quantity = license.Value.SeatCount,
                       };

            // The key prefix and suffix become the name and key, and the edition is sent as
            // LicenseKeyHash. A date-only expiry is turned into a DateTime at midnight through
            // TimeOnly.MinValue.
            return new LicenseViewModel
                   {
                       LicenseType = "license",
                       LicenseName = license.Key.Prefix,
                       LicenseKey = license.Key.Suffix,
                       FreeUpgradeExpirationDate = license.Value.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                       Quantity = license.Value.SeatCount,
                       LicenseKeyHash = license.Value.Edition,
                   };
        }

        [Authorize]
        [HttpGet]
        [Route("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return LicenseCheckResult.Null;

            try
            {
                // Both inputs are trimmed, and a null input stays null; a null lookup result means
                // the key is not recognised.
                var result = _licenseDataProvider.LookupLicense(licenseName?.Trim(), licenseKey?.Trim());
                if (result == null)
                    return LicenseCheckResult.InvalidLicenseKey;

                // A trial result is rejected as Expired instead of being accepted.
                if (result.IsTrial)
                    return LicenseCheckResult.Expired;

                // A valid key yields null as the first argument, the expiry at midnight and the
                // seat count.
                return new LicenseCheckResult(null,
                    result.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                    result.SeatCount);
            }
            catch (Infralution.SHA1EncryptionNotSupportedException)
            {
                // Only this exception type is mapped to a result; any other exception propagates.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            ProductKey license;
            // "license" builds a key from the untrimmed name and key, and "trial" stores
            // ProductKey.Empty. Any other value returns without saving anything.
            switch (viewModel.LicenseType)
            {
                case "license":
                    license = ProductKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    license = ProductKey.Empty;
                    break;
                default:
                    return;
            }

            // The request's cancellation token is passed through to the save.
            await _licenseWriter.UpdateLicenseAsync(license, cancellationToken);
        }
    }

    /// <summary>
    /// Request body for Post; LicenseName and LicenseKey are read only when LicenseType is
    /// "license".
    /// </summary>
    public class LicensePostViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
    }

    /// <summary>
    /// Response for Get; FreeUpgradeExpirationDate holds the key's expiry and LicenseKeyHash its
    /// edition.
    /// </summary>
    public class LicenseViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
        public string LicenseKeyHash { get; set; }
    }
}
