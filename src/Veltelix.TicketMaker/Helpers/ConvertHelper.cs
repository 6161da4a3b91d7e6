/*
 * Sends conversion between element view models and Element records to the converter for each kind:
 * text, barcode, QR or image. ConvertToElementsModel picks by the view model's runtime type, and
 * ConvertToVM picks by which payload of the Element is set. PageViewModel uses the first when
 * saving and drawing, and the second when loading a file.
 */
using Veltelix.TicketGenerator;
using Veltelix.TicketMaker.ViewModel;
using System;

namespace Veltelix.TicketMaker.Helpers
{
    public class ConvertHelper
    {
        public static Element ConvertToElementsModel(BaseElementViewModel vm)
        {
            if (vm is TextElementViewModel)
            {
                return TextElementConverter.CreateElementFromVM((TextElementViewModel)vm);
            }
            else if (vm is BarcodeElementViewModel)
            {
                return BarcodeElementConverter.CreateElementFromVM((BarcodeElementViewModel)vm);
            }
            else if (vm is QRElementViewModel)
            {
                return QRElementConverter.CreateElementFromVM((QRElementViewModel)vm);
            }
            else if (vm is ImageElementViewModel)
            {
                return ImageElementConverter.CreateElementFromVM((ImageElementViewModel)vm);
            }
            else
            {
                // Any other view model type, and also null (every `is` test fails on null), ends
                // here with a plain Exception without a message. Callers that map a whole
                // collection stop at the first such element.
                throw new Exception();
            }
        }

        public static BaseElementViewModel ConvertToVM(IAddSaveCommandHandler handler, Element e)
        {
            // The kind is read from whichever payload is non-null, in the order text, barcode, QR, image;
            // an element carrying several payloads is loaded as the first one.
            if(e.Text != null)
            {
                return TextElementConverter.CreateElementVmFromElement(handler, e);
            }
            if(e.Barcode!=null)
            {
                return BarcodeElementConverter.CreateVMFromElement(handler, e);
            }
            if(e.QR != null)
            {
                return QRElementConverter.CreateVMFromElement(handler, e);
            }
            if(e.Image != null)
            {
                return ImageElementConverter.CreateVMFromElement(handler, e);
            }
            // An element with none of the four payloads set lands here.
            throw new Exception("Invalid element type");
        }
    }
}
