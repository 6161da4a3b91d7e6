/*
 * Declares what callers can ask of the card terminal driver: purchases, refunds, suspend, commit
 * and rollback of a transaction, reports, day close and configuration. Driver failures surface as
 * PilotNtDriverAdapterException.
 */
using Veltelix.SberbankPilotNtDriverAdapter.Model;

namespace Veltelix.SberbankPilotNtDriverAdapter
{
    /// <summary>
    /// Интерфейс адаптера для драйвера «Pilot_NT» Сбербанка.
    /// </summary>
    public interface IPilotNtDriverAdapter
    {
        void TestPinPad();

        string GetTerminalId();

        AuthAnswer CloseDay();

        AuthAnswer13 AuthorizePurchase(int amount, int department = 0);

        AuthAnswer13 AuthorizePurchaseWithHash(int amount, string hash, int department = 0);

        AuthAnswer13 AuthorizeRefund(int amount, string rrn, int department = 0);

        /// <summary>
        /// Returns the receipt text behind answer.Cheque and frees that memory, so call it at most
        /// once per answer.
        /// </summary>
        string GlobalFree(AuthAnswer answer);

        void SuspendTransaction(int amount);

        void CommitTransaction(int amount);

        void RollBackTransaction(int amount);

        AuthAnswer GetStatistics();

        void SetConfigData(PilotNtConfigData pilotNtConfigData);

        void Dispose();
    }
}
