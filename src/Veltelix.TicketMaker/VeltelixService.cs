/*
 * Loads the full list of events from a local JSON cache if it is under two days old, and otherwise
 * pages through a web API and rewrites the cache. LoadAllEvents on the shared instance drives the
 * process. VeltelixClient fetches one page, and the result wrappers mirror the JSON shapes that
 * are read and written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using Newtonsoft.Json;

namespace Veltelix.TicketMaker
{
    public class GetEventsResult
    {
        public bool Success { get; set; }
        public ResultData<VeltelixEvent> Data { get; set; }
    }
    internal class EventsToSave
    {
        public List<VeltelixEvent> Events { get; set; }
    }
    public class VeltelixService
    {
        public static VeltelixService Instance { get; } = new VeltelixService();

        private VeltelixService()
        {
        }

        public List<VeltelixEvent> LoadAllEvents()
        {
            // The name is relative, so the cache sits in the process's current working directory.
            const string cacheJsonFilename = "cached-events.json";
            try
            {
                if (File.Exists(cacheJsonFilename))
                {
                    var lastWriteTime = File.GetLastWriteTime(cacheJsonFilename);
                    // Compares against the file's modification time; a file written 47 hours ago
                    // is used, and one written 49 hours ago is fetched again.
                    if (DateTime.Now - lastWriteTime < TimeSpan.FromDays(2))
                    {
                        var jsonCacheText = File.ReadAllText(cacheJsonFilename);
                        return JsonConvert.DeserializeObject<EventsToSave>(jsonCacheText).Events;
                    }
                }
            }
            catch (Exception e)
            {
                // Any read or parse failure falls through to a network fetch; the break only
                // happens with a debugger attached.
                if (Debugger.IsAttached) Debugger.Break();
            }

            var veltelixClient = new VeltelixClient();

            var allEvents = new List<VeltelixEvent>();
            var pack = veltelixClient.GetEvents(100, 0);

            allEvents.AddRange(pack.Items ?? new List<VeltelixEvent>());

            // Keeps requesting pages of 100, using the count fetched so far as the offset, until a
            // page is null or empty or the count exceeds the reported total.
            while (pack.Items != null && pack.Items.Any() && (allEvents.Count <= pack.TotalCount))
            {
                pack = veltelixClient.GetEvents(100, allEvents.Count);
                allEvents.AddRange(pack.Items ?? new List<VeltelixEvent>());
            }

            try
            {
                File.WriteAllText(
                    cacheJsonFilename,
                    JsonConvert.SerializeObject(new EventsToSave
                    {
                        Events = allEvents
                    }));
            }
            catch (Exception e)
            {
                // A failed cache write is ignored, and the fetched events are still returned.
                if (Debugger.IsAttached) Debugger.Break();
            }

            return allEvents;
        }
    }

    class VeltelixClient
    {
        public ResultData<VeltelixEvent> GetEvents(int limit, int offset)
        {
            string res;
            using (var wc = new WebClient() { Encoding = Encoding.UTF8})
            {
                res = wc.DownloadString($"http://api.ticketing.example/v1/events?limit={limit}&offset={offset}");
            }

            var getEventsResult = JsonConvert.DeserializeObject<GetEventsResult>(res);

            return getEventsResult.Data;
        }

    }
}
