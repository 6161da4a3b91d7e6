/*
 * Supplies the save, remove and cursor-capture commands that TextElementViewModel receives through
 * its constructor.
 */
using System.Windows.Input;

namespace Veltelix.TicketMaker.ViewModel
{
  public interface IAddSaveCommandHandler
  {
    ICommand SaveCommand { get; }
    ICommand RemoveCommand { get; }
    ICommand CaptureCursorCommand { get; }
  }
}
