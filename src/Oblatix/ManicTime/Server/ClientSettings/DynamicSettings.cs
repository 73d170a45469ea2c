using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings
{
    /// <summary>The clients' global settings document (JSON), changed one top-level setting at a time.</summary>
    public class DynamicSettings(string? json)
    {
        private readonly JObject _settings = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);

        public DynamicSettings Update(string key, object? value)
        {
            _settings[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return this;
        }

        public string? Serialize() => _settings.ToString(Formatting.None);
    }
}
