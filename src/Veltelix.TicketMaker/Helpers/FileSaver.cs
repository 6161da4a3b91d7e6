/*
 * Saves a TicketRenderingConfig as serialized text to data.json, resolved against the current
 * directory, and loads it back from there. Load throws from File.ReadAllText when the file does
 * not exist.
 */
using Veltelix.TicketGenerator.Config;
using System.IO;

namespace Veltelix.TicketMaker.Helpers
{
  public static class FileSaver
  {
    private const string FILE_NAME = "data.json";

    public static void Save(TicketRenderingConfig ticketRenderingConfig)
    {
      var text = ElementsConfigSerializer.Serialize(ticketRenderingConfig);
      File.WriteAllText(FILE_NAME, text);
    }

    public static TicketRenderingConfig Load()
    {
      var text = File.ReadAllText(FILE_NAME);
      return ElementsConfigSerializer.Deserialize<TicketRenderingConfig>(text);
    }
  }
}
