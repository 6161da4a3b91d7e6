/*
 * Declares a logging contract that takes a message plus an arbitrary details object.
 */
namespace Veltelix.TicketMaker.Logger
{
  internal interface ILogger
  {
    void Log(string message, object details);
  }
}
