using Veltelix.AtolDriverAdapter.Enum;

namespace Veltelix.AtolDriverAdapter.Model
{
    /// <summary>
    /// A position of a receipt; Price is the price of one unit, Discount is printed as information.
    /// </summary>
    public class Position
    {
        public string Name { get; set; }

        public double Price { get; set; }

        public int Quantity { get; set; }

        public double Discount { get; set; }

        public TaxType TaxType { get; set; }

        public AgentType AgentType { get; set; }

        public string Inn { get; set; }

        public ItemType ItemType { get; set; }
    }
}
