namespace Veltelix.SberbankPilotNtDriverAdapter
{
    /// <summary>
    /// Коды результата драйвера.
    /// </summary>
    public class ResultCodes
    {
        /// <summary>
        /// Raw return codes from the driver; only the codes handled in GetMessage get their own
        /// message text.
        /// </summary>
        public const int SUCCESS = 0;
        public const int NOPINPAD = 99;
        public const int TIMEOUT_CANCEL_PINPAD = 254;   // This code can be received as answer to QSCROLLE command if the manual cancellation or timeout occurred
        public const int USER_CANCEL = 2000;            //Клиент отказался от выполнения операции
        public const int TIMEOUT_CANCEL = 2002;         //Тайм-аут команды
        public const int PIN_LOCKED = 4107;             //ПИН заблокирован
        public const int NO_LINK = 4119;                //Нет связи
        /// <summary>
        /// This code is not treated as an error: CheckError lets it through without throwing.
        /// </summary>
        public const int SPASIBO = 4353;
        public const int CARD_EXTRACTED = 4400;         //Карта рано вытащена
        public const int NO_MONEY = 4451;               //Не достаточно средств на карте
        public const int CARD_EXPIRED = 4454;           //Срок действия карты истек
    }
}
