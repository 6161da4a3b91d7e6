using System;

namespace Veltelix.AtolDriverAdapter.Model
{
    /// <summary>
    /// Documents not yet sent to the fiscal data operator.
    /// </summary>
    public class OfdExchangeStatus
    {
        public int UnsentDocumentsCount { get; set; }

        public DateTime UnsentDocumentDateTime { get; set; }
    }
}
