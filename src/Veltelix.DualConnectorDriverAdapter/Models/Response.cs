/*
 * Result holder; fields an operation does not copy stay null, or zero for Status.
 */
namespace Veltelix.DualConnectorDriverAdapter.Models
{
    public class Response
    {
        public int Status { get; set; }
        public string Receipt { get; set; }
        public string Amount { get; set; }
        public string Rrn { get; set; }
        public string TextResponse { get; set; }
    }
}
