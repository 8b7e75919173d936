/*
 * JSON shape of the client data; a missing "id" deserializes as 0.
 */
using Newtonsoft.Json;

#pragma warning disable 0649



namespace SybeZo.DeskLink.Connecters
{
    internal class VixWinConnectorData
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("national_identity_number")]
        public string NationalIdentityNumber;

        [JsonProperty("first_name")]
        public string FirstName;

        [JsonProperty("last_name")]
        public string LastName;
    }
}
