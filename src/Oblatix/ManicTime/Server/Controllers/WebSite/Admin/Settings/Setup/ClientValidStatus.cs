using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>The answer of the setup's client user check, sent by name.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ClientValidStatus
    {
        OK,
        Invalid,
        InvalidUser,
        InactiveUser
    }
}
