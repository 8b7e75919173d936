/*
 * Connector names, read from and written to JSON as snake_case strings; for example, DbsWin is
 * "dbs_win" and LegacyVixWin is "legacy_vix_win".
 */
#pragma warning disable 1591

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;


namespace SybeZo.DeskLink.Data
{
    /// <summary>
    /// List of supported connectors
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public enum SupportedConnectors
    {
        CliniView,
        DbsWin,
        EasyNotesPro,
        EzDentI,
        LegacyInventEmr,
        LegacyKodak,
        LegacyVixWin,
        PatientGallery,
        QuickVision,
        Romexis,
        Sidexis,
        Sopro,
        VixWin
    }
}
