/*
 * Appends timestamped entries to one text file per local calendar day under a relative "log"
 * folder, and can zip that folder into a uniquely named archive. Appending and packing share one
 * static lock across all instances, so an archive is never built while another FileLogger call is
 * appending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using Veltelix.Logger;

namespace Veltelix.Booking.AgentService.Logging
{
    public class FileLogger : ILogger
    {
        private const string LogPath = "log";

        private string GetFileName()
        {
            // The name follows the local date, so entries roll into a new file after local
            // midnight.
            return DateTime.Now.ToString("yyyy-MM-dd") + ".log";
        }

        private void WriteMessage(string message)
        {
            lock (_synch)
            {
                var fileName = GetFileName();
                var filePath = Path.Combine(LogPath, fileName);
                // Creating the folder on every write lets logging carry on if the folder is
                // deleted; CreateDirectory does nothing when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.AppendAllText(filePath, message + "\r\n");
            }
        }

        private static readonly object _synch = new object();

        public void Write(object message, IEnumerable<string> tags)
        {
            var currentTimeStamp = DateTime.Now.ToString("T");
            
            var logMessage = message.ToString();
            // Objects are written as indented JSON; if serialization throws, the ToString text
            // taken above is kept instead.
            try { logMessage = JsonConvert.SerializeObject(message, Formatting.Indented); } catch { }

            WriteMessage(string.Format("[{0}] {1}", currentTimeStamp, logMessage));
        }        

        public string PackLogs()
        {
            lock (_synch)
            {
                var zipFileName = Guid.NewGuid().ToString("N") + ".zip";
                // The archive goes to the current directory, and passing true puts the "log"
                // folder itself at the root of the archive.
                ZipFile.CreateFromDirectory(LogPath, zipFileName, CompressionLevel.Fastest, true);
                return zipFileName;
            }
        }
    }
}
