using System;

namespace Veltelix.SberbankPilotNtDriverAdapter
{
    /// <inheritdoc />
    /// <summary>
    /// Исключение адаптера.
    /// </summary>
    public class PilotNtDriverAdapterException : Exception
    {
        /// <summary>
        /// Код исключения.
        /// </summary>
        public int ResultCode { get; }

        /// <remarks>
        /// 0 - успех;
        /// 99 - терминал не подключен;
        /// 254 - превышено время ожидания операции от терминала;
        /// 2000 - клиент отказался от выполнения операции (в ответ на запрос пин-кода на клавиатуре) ;
        /// 2002 - клиент бездействовал слишком долго (в ответ на запрос пин-кода на экране)
        /// </remarks>
        /// <inheritdoc />
        public PilotNtDriverAdapterException(int resultCode, string message) : base($"{message}. Код ошибки: {resultCode}")
        {
            // The base message becomes the text plus the code, for example "Недостаточно средств.
            // Код ошибки: 4451".
            ResultCode = resultCode;
        }
    }
}
