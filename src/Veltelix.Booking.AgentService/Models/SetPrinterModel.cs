/*
 * Body of the /setPrinter request, naming the printer to select.
 */
namespace Veltelix.Booking.AgentService.Models
{
    public class SetPrinterModel
    {        
        public string PrinterName { get; set; }
    }
}
