/*
 * Request commands, read from and written to JSON as snake_case strings, for example "get_version"
 * or "scan_document".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

#pragma warning disable 1591



namespace SybeZo.DeskLink.Data
{
    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    internal enum Command
    {
        GetVersion,
        ReadCard,
        AppConnect,
        ListScanDevices,
        ScanDocument
    }
}
