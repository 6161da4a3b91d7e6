/*
 * Carries a document number and serial number, written to JSON as docNo and fnNo, and exposed to
 * COM clients through an automatically generated dual interface.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace Veltelix.AtolDriverAdapter.Model
{
    /// <summary>
    /// The fixed Guid keeps the class identity COM clients register against the same between
    /// builds.
    /// </summary>
    [Serializable]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("83DED0FA-8753-4EF9-B413-C43C2B9ABF23")]
    public class LastReceiptInfo
    {
        /// <summary>
        /// Номер документа
        /// </summary>
        [JsonProperty("docNo")]
        public int DocumentNumber { get; set; }

        /// <summary>
        /// Номер ФН
        /// </summary>
        [JsonProperty("fnNo")]
        public string FnSerialNumber { get; set; }
    }
}
