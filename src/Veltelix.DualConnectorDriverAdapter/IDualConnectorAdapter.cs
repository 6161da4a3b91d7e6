/*
 * The terminal operations a caller can use; each returns a Response built from the terminal's
 * reply.
 */
using Veltelix.DualConnectorDriverAdapter.Models;

namespace Veltelix.DualConnectorDriverAdapter
{
    public interface IDualConnectorAdapter
    {
        Response Pay(int amount);
        Response Refund(int amount, string rrn);
        Response CloseShift();
        Response CheckConnection();
    }
}
