/*
 * Plain settable data holder pairing an integer DocumentNumber with an FnSerialNumber string.
 */
namespace Veltelix.ShtrihDriverAdapter.Models
{
    public class LastReceiptInfo
    {
        public int DocumentNumber { get; set; }

        public string FnSerialNumber { get; set; }
    }
}
