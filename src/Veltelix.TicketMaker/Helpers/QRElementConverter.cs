/*
 * Maps QR elements both ways between the editor's view model and the Element record. Outgoing
 * elements keep name, orientation, position and width, and the value is fixed to a placeholder
 * token. Incoming ones become visible view models bound to the given command handler. Only a width
 * is carried, with no height.
 */
using Veltelix.TicketGenerator;
using Veltelix.TicketGenerator.Barcodes;
using Veltelix.TicketMaker.ViewModel;
using System.Linq;

namespace Veltelix.TicketMaker.Helpers
{
    public static class QRElementConverter
    {
        public static Element CreateElementFromVM(QRElementViewModel vm)
        {
            return new Element()
            {
                Name = vm.Name,
                Orientation = vm.Orientation.Orientation,
                X = vm.X,
                Y = vm.Y,
                QR = new QRElementData()
                {
                    Value = "{{QR}}",
                    Width = vm.Width
                }
            };
        }

        public static QRElementViewModel CreateVMFromElement(IAddSaveCommandHandler commandHandler, Element elem)
        {
            var vm = new QRElementViewModel(commandHandler)
            {
                Width = elem.QR.Width,
                Name = elem.Name
            };
            // Throws unless exactly one orientation option matches the stored one.
            vm.Orientation = vm.Orientations.Single(x =>
                x.Orientation == elem.Orientation);
            vm.X = elem.X;
            vm.Y = elem.Y;
            vm.IsVisible = true;
            vm.Name = elem.Name;
            return vm;
        }
    }
}
