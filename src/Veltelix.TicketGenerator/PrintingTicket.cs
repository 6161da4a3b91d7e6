/*
 * Carries one printed ticket's values as plain properties with no logic. Dates, times and price
 * are strings, so formatting happens before they are set.
 */
namespace Veltelix.TicketGenerator
{
	public class PrintingTicket
	{
		public string Number { get; set; }

		public string QR { get; set; }

		public string Barcode { get; set; }

		public string Price { get; set; }

		public string TypeTitle { get; set; }

		public string Phone { get; set; }

		public string INN { get; set; }

		/// <summary>
		/// Holds 0 unless it is assigned.
		/// </summary>
		public int Age { get; set; }

		public string EventBeginDate { get; set; }

		public string EventBeginTime { get; set; }

		public string EventEndDate { get; set; }

		public string EventEndTime { get; set; }

		public string EventTitle { get; set; }

		public string EventPlaceTitle { get; set; }

		public string HostTitle { get; set; }

		public string Restrictions { get; set; }
	}
}
