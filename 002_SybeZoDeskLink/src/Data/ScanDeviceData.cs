/*
 * Describes one scan device as it is sent in JSON.
 */
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Data
{
    internal class ScanDeviceData
    {
        [JsonProperty("id")]
        public int Id;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("manufacturer")]
        public string Manufacturer;

        [JsonProperty("product_family")]
        public string ProductFamily;

        /// <summary>
        /// Marks the device to use by default.
        /// </summary>
        [JsonProperty("is_default")]
        public bool IsDefault;

        [JsonProperty("is_configurable")]
        public bool IsConfigurable;
    }
}
