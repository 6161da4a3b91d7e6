/*
 * Holds the line items and payment method that PrintSellReceipt and PrintReturnSellReceipt turn
 * into one check.
 */
using System.Collections.Generic;
using Veltelix.ShtrihDriverAdapter.Models;

namespace Veltelix.ShtrihDriverAdapter.Models
{
    using Veltelix.ShtrihDriverAdapter.Enums;

    public class Receipt
    {
        public TypeClose TypeClose { get; set; }

        public decimal PaymentSum { get; set; }

        public List<Ticket> Tickets { get; set; }
    }
}
