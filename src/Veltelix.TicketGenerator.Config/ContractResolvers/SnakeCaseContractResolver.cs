/*
 * Makes Json.NET read and write every property under its snake_case name, built by
 * SnakeCaseConverter.ToSnakeCase, so "BlankName" becomes "blank_name".
 */
using Newtonsoft.Json.Serialization;
using Veltelix.TicketGenerator.Config.Helpers;

namespace Veltelix.TicketGenerator.Config.ContractResolvers
{
    public class SnakeCaseContractResolver : DefaultContractResolver
    {
        private readonly string _separator;

        public SnakeCaseContractResolver(string separator)
        {
            _separator = separator;
        }

        protected override string ResolvePropertyName(string propertyName)
        {
            // Does the conversion by case changes alone, with no lookup table.
            return SnakeCaseConverter.ToSnakeCase(propertyName);
        }
    }
}
