/*
 * Describes a scan request and where its result is uploaded. Fields that the incoming JSON leaves
 * out keep their initial values.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace SybeZo.DeskLink.Data
{
    internal class ScanDocumentRequestData
    {
        [JsonProperty("device_name")]
        public string DeviceName;

        [JsonProperty("show_ui")]
        public bool ShowUi;

        [JsonProperty("duplex")]
        public bool Duplex;

        /// <summary>
        /// 150 applies only when the request has no "resolution" property.
        /// </summary>
        [JsonProperty("resolution")]
        public int Resolution = 150;

        /// <summary>
        /// The scan defaults to grayscale unless the request sets "grayscale" to false.
        /// </summary>
        [JsonProperty("grayscale")]
        public bool Grayscale = true;

        [JsonProperty("multipage")]
        public bool Multipage;

        /// <summary>
        /// Used only when the request has no "quality" property.
        /// </summary>
        [JsonProperty("quality")]
        public int Quality = 75;

        [JsonProperty("upload")]
        public ScanUploadTargetData Upload;
    }

    /// <summary>
    /// Upload target: URL, extra form fields, file name and MIME type.
    /// </summary>
    internal class ScanUploadTargetData
    {
        [JsonProperty("url")]
        public string Url;

        /// <summary>
        /// Extra name and value pairs sent with the upload.
        /// </summary>
        [JsonProperty("fields")]
        public Dictionary<string, string> Fields;

        [JsonProperty("file_name")]
        public string FileName;

        [JsonProperty("mime_type")]
        public string MimeType;
    }
}
