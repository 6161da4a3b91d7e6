namespace Veltelix.TicketMaker
{
    /// <summary>
    /// An event as the ticketing API lists it; BeginDate is kept as sent, e.g.
    /// "2016-05-01T19:00:00.000+03:00".
    /// </summary>
    public class VeltelixEvent
    {
        public int CompanyId { get; set; }
        public string CompanyTitle { get; set; }
        public string Title { get; set; }
        public string PlaceTitle { get; set; }
        public string BeginDate { get; set; }
        public int Age { get; set; }
    }
}
