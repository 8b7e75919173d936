/*
 * Common entry point for connectors: Connect takes client data and connector settings as JSON
 * objects.
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SybeZo.DeskLink.Connecters
{
    internal interface IConnector
    {
        void Connect(JObject data, JObject settings);
    }
}
