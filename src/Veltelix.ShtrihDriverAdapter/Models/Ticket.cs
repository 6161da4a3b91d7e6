/*
 * One receipt line: Price minus Discount is its net unit price, and a non-blank INN makes the sale
 * send AgentType and INN tags.
 */
using Veltelix.ShtrihDriverAdapter.Enums;

namespace Veltelix.ShtrihDriverAdapter.Models
{
    public class Ticket
    {
        public decimal Price { get; set; }

        public string Title { get; set; }

        public decimal Discount { get; set; }

        public string INN { get; set; }

        public int AgentType { get; set; }

        public ItemType ItemType { get; set; }
    }
}
