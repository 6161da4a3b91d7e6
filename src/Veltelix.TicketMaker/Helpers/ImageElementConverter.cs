/*
 * Converts image elements both ways between the ticket maker's view model and the generator's
 * Element, copying position, name, orientation, URI and size. The element stores a plain
 * orientation value, while the view model holds one of its Orientations entries.
 */
namespace Veltelix.TicketMaker.Helpers
{
    using System.Linq;

    using Veltelix.TicketGenerator;
    using Veltelix.TicketMaker.ViewModel;

    public static class ImageElementConverter
    {
        public static Veltelix.TicketGenerator.Element CreateElementFromVM(ImageElementViewModel vm)
        {
            return new Veltelix.TicketGenerator.Element
                       {
                           X = vm.X,
                           Y = vm.Y,
                           Name = vm.Name,
                           Orientation = vm.Orientation.Orientation,
                           Image = new Veltelix.TicketGenerator.ImageElementData { Uri = vm.Uri, Height = vm.Height, Width = vm.Width }
                       };
        }

        public static ImageElementViewModel CreateVMFromElement(IAddSaveCommandHandler commandHandler, Veltelix.TicketGenerator.Element elem)
        {
            // IsVisible is set to true for every loaded element; it is never written back to the
            // Element.
            var res = new ImageElementViewModel(commandHandler) { X = elem.X, Y = elem.Y, IsVisible = true, Name = elem.Name };
            // Single throws unless exactly one entry of Orientations has the element's
            // orientation.
            res.Orientation = res.Orientations.Single(x => x.Orientation == elem.Orientation);
            // Throws if elem.Image is null.
            res.Uri = elem.Image.Uri;
            res.Height = elem.Image.Height;
            res.Width = elem.Image.Width;
            return res;
        }
    }
}
