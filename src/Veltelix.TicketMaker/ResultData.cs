using System.Collections.Generic;

namespace Veltelix.TicketMaker
{
    /// <summary>
    /// One page of a list from the ticketing API, with the total count of the whole list.
    /// </summary>
    public class ResultData<T>
    {
        public List<T> Items { get; set; }
        public int TotalCount { get; set; }
    }
}
