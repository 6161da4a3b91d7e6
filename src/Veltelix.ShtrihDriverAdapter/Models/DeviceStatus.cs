/*
 * Pairs a numeric code with its description text.
 */
namespace Veltelix.ShtrihDriverAdapter.Models
{
    public class DeviceStatus
    {
        public int Code { get; set; }

        public string Description { get; set; }
    }
}
