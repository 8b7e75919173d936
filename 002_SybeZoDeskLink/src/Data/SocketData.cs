/*
 * Messages exchanged over the socket: a request with a command and raw data, and replies with or
 * without a typed payload.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SybeZo.DeskLink.Data
{
    internal class CommandRequest
    {
        [JsonProperty("extension_version")]
        public string ExtensionVersion;

        [JsonProperty("command")]
        public Command Command;

        /// <summary>
        /// Kept as a JObject, so each command converts it into its own data type. The connectors,
        /// for example, call ToObject on it.
        /// </summary>
        [JsonProperty("data")]
        public JObject Data;
    }

    /// <summary>
    /// On failure, Success is false and the error code and message describe the problem.
    /// </summary>
    internal class CommandResponse
    {
        [JsonProperty("success")]
        public bool Success;

        [JsonProperty("error_code")]
        public int ErrorCode;

        [JsonProperty("error_message")]
        public string ErrorMessage;
    }

    /// <summary>
    /// Same reply as CommandResponse, with the command's result in Data, whose type is given by T.
    /// </summary>
    internal class CommandWithDataResponse<T>
    {
        [JsonProperty("success")]
        public bool Success;

        [JsonProperty("data")]
        public T Data;

        [JsonProperty("error_code")]
        public int ErrorCode;

        [JsonProperty("error_message")]
        public string ErrorMessage;
    }

    /// <summary>
    /// Payload returned for a version query.
    /// </summary>
    internal class GetVersionCommandData
    {
        [JsonProperty("version")]
        public string Version;
    }
}
