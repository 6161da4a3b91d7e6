/*
 * Input for PrintSellCorrectionReceipt, which sends basis, date and document number as tags and
 * puts Price on cash or card by TypeClose.
 */
using System;

namespace Veltelix.ShtrihDriverAdapter.Models
{
    using Veltelix.ShtrihDriverAdapter.Enums;

    public class CorrectionInfo
    {
        public string CorrectionBasis { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime CorrectionDate { get; set; }
        public CorrectionType CorrectionType { get; set; }
        public TypeClose TypeClose { get; set; }
        public decimal Price { get; set; }
    }
}
