/*
 * Holds a participant name, three string identifiers, two dates and a flag as settable properties
 * with no logic of its own.
 */
using System;
namespace Veltelix.Booking.PaymentTerminal.Models
{
    public class PochtabankValidationData
    {
        public string ParticipantName { get; set; }

        public string ProCultureEventId { get; set; }
        public string ProCulturePlaceId { get; set; }
        public string ProCultureOrganizationId { get; set; }

        /// <summary>
        /// Dates left unset keep the default DateTime.MinValue, and unset strings stay null.
        /// </summary>
        public DateTime EventBeginDate { get; set; }
        public DateTime OrderCreationDate { get; set; }
        public bool IsPeriodEventOrder { get; set; }
    }
}
