/*
 * Maps barcode elements both ways between the editor's view model and the saved, renderable
 * Element. Going out, it keeps position, name, orientation and size, fixes the type to Code128b
 * and sets the value to a placeholder token instead of real data. Coming back, it rebuilds a
 * visible view model wired to the given command handler.
 */
using Veltelix.TicketGenerator;
using Veltelix.TicketGenerator.Barcodes;
using Veltelix.TicketMaker.ViewModel;
using System.Linq;

namespace Veltelix.TicketMaker.Helpers
{
    public static class BarcodeElementConverter
    {
        public static Element CreateElementFromVM(BarcodeElementViewModel vm)
        {
            return new Element()
            {
                X = vm.X,
                Y = vm.Y,
                Name = vm.Name,
                Orientation = vm.Orientation.Orientation,
                Barcode = new BarcodeElementData()
                {
                    Height = vm.Height,
                    Width = vm.Width,
                    Type = BarcodeType.Code128b,
                    Value = "{{Barcode}}"
                }
            };
        }

        public static BarcodeElementViewModel CreateVMFromElement(IAddSaveCommandHandler commandHandler, Element elem)
        {
            var vm = new BarcodeElementViewModel(commandHandler)
            {
                Height = elem.Barcode.Height,
                Width = elem.Barcode.Width,
                Name = elem.Name
            };
            // Single throws unless exactly one of the view model's orientation options matches the
            // stored orientation.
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
