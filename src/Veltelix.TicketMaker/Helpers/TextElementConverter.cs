/*
 * Maps between a TextElementViewModel and a text Element in both directions. CreateElementFromVM
 * always sets the colour to Black and stores IsAge as IsInCircle. CreateElementVmFromElement
 * rebuilds a visible view model from a stored Element and wires it to the given command handler.
 */
using Veltelix.TicketGenerator;
using Veltelix.TicketMaker.ViewModel;
using System.Linq;

namespace Veltelix.TicketMaker.Helpers
{
  public class TextElementConverter
  {
    public static Element CreateElementFromVM(TextElementViewModel viewModel)
    {
      return new Element
      {
        Text = new TextElementData
        {
          Color = "Black",
          Font = viewModel.Font,
          FontSize = viewModel.FontSize,
          Value = viewModel.Text,
          IsBold = viewModel.IsBold,
          IsItalics = viewModel.IsItalics,
          MaxLineCount = viewModel.MaxLineCount,
          MaxLineWidth = viewModel.MaxLineWidth,
          IsInCircle = viewModel.IsAge
        },
        X = viewModel.X,
        Y = viewModel.Y,
        Name = viewModel.Name,
        Orientation = viewModel.Orientation.Orientation
      };
    }

    public static TextElementViewModel CreateElementVmFromElement(IAddSaveCommandHandler commandHandler, Element e)
    {
      var vm = new TextElementViewModel(commandHandler)
      {
        Font = e.Text.Font,
        Text = e.Text.Value,
        FontSize = e.Text.FontSize,
        Name = e.Name,
        X = e.X,
        Y = e.Y,
        IsVisible = true
      };

      // First throws if no entry in Orientations matches the stored orientation, so loaded
      // elements must use one of the orientations the view model offers.
      vm.Orientation = vm.Orientations.First(x => x.Orientation == e.Orientation);
      vm.IsBold = e.Text.IsBold;
      vm.IsItalics = e.Text.IsItalics;
      vm.MaxLineCount = e.Text.MaxLineCount;
      vm.MaxLineWidth = e.Text.MaxLineWidth;
      vm.IsAge = e.Text.IsInCircle;

      return vm;
    }
  }
}
