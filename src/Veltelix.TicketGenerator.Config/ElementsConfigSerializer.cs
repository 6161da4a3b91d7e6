/*
 * Converts configuration objects to and from indented JSON with snake_case keys, using one shared
 * settings object so a saved file reads back under the same names.
 */
using Veltelix.TicketGenerator.Config.ContractResolvers;
using Newtonsoft.Json;

namespace Veltelix.TicketGenerator.Config
{
    public class ElementsConfigSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings()
        {
            ContractResolver = new SnakeCaseContractResolver("_"),
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// Properties whose value is null are left out of the output rather than written as null.
        /// </summary>
        public static string Serialize<T>(T config)
        {
            return JsonConvert.SerializeObject(config, Settings);
        }

        public static T Deserialize<T>(string config)
        {
            // JSON nulls are skipped too, so such properties keep the value the type's constructor
            // gives them.
            return JsonConvert.DeserializeObject<T>(config, Settings);
        }
    }
}
