using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;



namespace SybeZo.DeskLink.Data
{
    /// <summary>
    /// Defines the client identifier accessor.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public enum ClientIdAccessor
    {
        /// <summary>
        /// Selects which patient field is used as the client ID; serialized as snake_case strings.
        /// </summary>
        Id,
        NationalIdentityNumber
    }
}
