using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public static class ClientSettingsExtensions
    {
        /// <summary>Reads the global client settings document; a fresh server (no document) gets the defaults.</summary>
        public static ClientSettingsGlobalDto? DeserializeGlobal(this AppClientSettings settings) =>
            string.IsNullOrWhiteSpace(settings.Global)
                ? new ClientSettingsGlobalDto()
                : JsonConvert.DeserializeObject<ClientSettingsGlobalDto>(settings.Global);
    }
}
