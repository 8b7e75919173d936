/*
 * Sums up a finished scan: page count, size in bytes, MIME type and ETag.
 */
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Data
{
    internal class ScanResultData
    {
        [JsonProperty("page_count")]
        public int PageCount;

        [JsonProperty("bytes")]
        public long Bytes;

        [JsonProperty("mime_type")]
        public string MimeType;

        [JsonProperty("etag")]
        public string Etag;
    }
}
