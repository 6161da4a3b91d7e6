/*
 * A first-in, first-out list of ticket infos behind a single lock, so producers and the printing
 * thread can enqueue, peek, dequeue and remove by reference without interleaving.
 */
using System.Collections.Generic;
using System.Linq;
using Veltelix.Booking.Core.Services;

namespace Veltelix.Booking.Core
{
    public class TicketRenderingConcurrentQueue
    {
        /// <summary>
        /// A List rather than a Queue, so RemoveItem can take an entry out of any position.
        /// </summary>
        private readonly List<PrintingTicketInfo> _queue = new List<PrintingTicketInfo>();
        private readonly object _synch = new object();

        public void Enqueue(PrintingTicketInfo item)
        {
            lock (_synch)
            {
                _queue.Add(item);
            }
        }

        public bool TryDequeue(out PrintingTicketInfo item)
        {
            lock (_synch)
            {
                if (_queue.Count > 0)
                {
                    item = _queue.First();
                    // Removes the first matching entry, which is the one just read, because
                    // PrintingTicketInfo compares by reference.
                    _queue.Remove(item);
                    return true;
                }
                item = null;
                return false;
            }
        }

        public bool TryPeek(out PrintingTicketInfo item)
        {
            lock (_synch)
            {
                if (_queue.Count > 0)
                {
                    item = _queue.First();
                    return true;
                }
                item = null;
                return false;
            }
        }

        public int Count => _queue.Count;

        public bool RemoveItem(PrintingTicketInfo item)
        {
            lock (_synch)
            {
                // Returns false when the item is not present.
                return _queue.Remove(item);
            }
        }
    }
}
