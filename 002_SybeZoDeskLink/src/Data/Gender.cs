using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;



namespace SybeZo.DeskLink.Data
{
    /// <summary>
    /// Defines a gender.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public enum Gender
    {
        /// <summary>
        /// Male gender.
        /// </summary>
        Male,
        /// <summary>
        /// Female gender.
        /// </summary>
        Female
    }
}
