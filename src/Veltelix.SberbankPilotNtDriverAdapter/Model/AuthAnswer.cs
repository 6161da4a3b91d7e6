using System;
using System.Runtime.InteropServices;

namespace Veltelix.SberbankPilotNtDriverAdapter.Model
{
    #region Тип транзакции
    
    /// <summary>
    /// Тип транзакции
    /// </summary>
    public enum TransactionType
    {
        /// <summary>
        /// По умолчанию.
        /// </summary>
        None = 0,

        /// <summary>
        /// Покупка.
        /// </summary>
        Purchase = 1,

        /// <summary>
        /// Возврат.
        /// </summary>
        Refund = 3,

        /// <summary>
        /// Отмена авторизации.
        /// </summary>
        CancelAuthorization = 7
    }

    #endregion

    #region AUTHANSWER
    /// <summary>
    /// Описывает структуру AUTHANSWER.
    /// </summary>
    /// <remarks>
    /// Должна быть в одном файле с <see cref="AuthAnswer13"/>.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AuthAnswer
    {
        /// <summary>
        /// Тип транзакции.
        /// </summary>
        /// <remarks>
        /// Выбирается из <see cref="TransactionType"/>.
        /// </remarks>
        public TransactionType TransactionType;

        /// <summary>
        /// Сумма транзакции.
        /// </summary>
        public int Amount;

        /// <summary>
        /// ResultCode		
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
        public string ResultCode;

        /// <summary>
        /// Message		
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Message;

        /// <summary>
        /// CardType
        /// </summary>
        public int CardType;

        /// <summary>
        /// Cheque. Instance must be disposed by application!
        /// </summary>
        public IntPtr Cheque;
    }

    #endregion

    #region AUTHANSWER13
    /// <summary>
    /// Описывает структуру AUTHANSWER13.
    /// </summary>
    /// <remarks>
    /// Должна быть в одном файле с <see cref="AuthAnswer"/>.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AuthAnswer13
    {
        /// <summary>
        /// Описывает структуру AUTHANSWER.
        /// </summary>
        public AuthAnswer ans;

        /// <summary>
        /// Код авторизации.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public string AuthCode;

        /// <summary>
        /// Идентификатор карты.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
        public string CardID;

        /// <summary>
        /// Error handling (extended)
        /// </summary>
        public int ErrorCode;

        /// <summary>
        /// Дата и время транзакции.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string TransDate;

        /// <summary>
        /// Номер транзакции.
        /// </summary>
        public int TransNumber;

        /// <summary>
        /// Флаг принадлежности карты
        /// </summary>
        public int SberOwnCard;

        /// <summary>
        /// Fixed 41-character inline buffer: with ByValTStr the marshaller writes at most 40
        /// characters plus the terminator, so a longer hash passed to AuthorizePurchaseWithHash is
        /// cut short, not rejected.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Hash;

        /// <summary>
        /// Fixed 104-character inline buffer; every ByValTStr field here has a fixed size and sits
        /// inline, so changing any SizeConst shifts the offsets of all following fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 104)]
        public string Track3;

        /// <summary>
        /// CAT-IS (только для MC)
        /// </summary>
        public uint RequestID;

        /// <summary>
        /// Код отдела M-Pos
        /// </summary>
        public uint Department;

        /// <summary>
        /// RRN операции
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string RRN;

        /// <summary>
        /// Код валюты
        /// </summary>
        public uint CurrencyCode;

        /// <summary>
        /// Способ получения данных о карте - из оборудования или вручную
        /// </summary>
        public byte CardEntryMode;

        /// <summary>
        /// Имя карты
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string CardName;

        /// <summary>
        /// EMV-идентификатор приложения
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string AID;

        /// <summary>
        /// Полный текст ошибки от эквайринга с учетом кодов возврата карты
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string FullErrorText;
    }
    #endregion
}
