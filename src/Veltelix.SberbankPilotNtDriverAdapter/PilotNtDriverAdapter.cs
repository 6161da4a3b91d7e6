using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Veltelix.SberbankPilotNtDriverAdapter.Model;

namespace Veltelix.SberbankPilotNtDriverAdapter
{
    /// <summary>
    /// Адаптер для драйвера «Pilot_NT» Сбербанка.
    /// </summary>
    public sealed class PilotNtDriverAdapter : IPilotNtDriverAdapter, IDisposable
    {
        /// <summary>
        /// Every DllImport below names only the file, so it is resolved through the normal DLL
        /// search order, which the constructor extends with SetDllDirectory.
        /// </summary>
        private const string DriverDll = "pilot_nt.dll";

        /// <summary>
        /// CharSet.Auto resolves to the wide-character SetDllDirectoryW on NT-based Windows; the
        /// returned bool is ignored by the constructor.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        #region TestPinPad
        /// <summary>
        /// Test PIN-Pad connection
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// Использовать только для теста. В рабочем приложении - _SelectDevice
        /// </remarks>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_TestPinpad")]
        private static extern int TestPinPadCore();

        public void TestPinPad()
        {
            // A method group works here because TestPinPadCore already matches Func<int>.
            CheckError(TestPinPadCore);
        }
        #endregion

        #region GetTerminalId
        /// <summary>
        /// Get terminal ID. 
        /// </summary>
        /// <param name="terminalID"></param>
        /// <returns></returns>
        /// <remarks>
        /// Используется для проверки META.
        /// </remarks>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_GetTerminalID")]
        private static extern int GetTerminalIdCore(StringBuilder terminalID);

        public string GetTerminalId()
        {
            // The builder is created with default capacity, and the driver writes the ID into the
            // buffer it receives, so the ID must fit within that capacity.
            var outputTerminalId = new StringBuilder();
            CheckError(() => GetTerminalIdCore(outputTerminalId));

            // Holds whatever the driver wrote; if the call failed, CheckError has already thrown
            // and this line is not reached.
            return outputTerminalId.ToString();
        }
        #endregion

        #region ReadTrack2
        /// <summary>
        /// Read track2 from card
        /// </summary>
        /// <param name="track2"></param>
        /// <returns></returns>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ReadTrack2")]
        private static extern int ReadTrack2Core(StringBuilder track2);
        #endregion

        #region SuspendTransaction
        /// <summary>
        /// Suspend transaction session
        /// </summary>
        /// <param name="amount"> in kopecks</param>
        /// <param name="track2"></param>
        /// <returns></returns>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_SuspendTrx")]
        private static extern int SuspendTransactionCore(int amount, string track2);

        /// <summary>
        /// Track2 is always passed as null here; only the amount, in kopecks, identifies the
        /// session.
        /// </summary>
        public void SuspendTransaction(int amount)
        {
            CheckError(() => SuspendTransactionCore(amount, null));
        }
        #endregion

        #region CommitTransaction
        /// <summary>
        /// Confirm suspended transaction session
        /// </summary>
        /// <param name="amount">in kopecks</param>
        /// <param name="track2"></param>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_CommitTrx")]
        private static extern int CommitTransactionCore(int amount, string track2);

        public void CommitTransaction(int amount)
        {
            // Uses the same null track2 convention as SuspendTransaction, so commit relies on the
            // suspended session rather than card data.
            CheckError(() => CommitTransactionCore(amount, null));
        }
        #endregion

        #region RollBackTransaction
        /// <summary>
        /// Cancel suspended transaction session
        /// </summary>
        /// <param name="amount">in kopecks</param>
        /// <param name="track2"></param>
        /// <returns></returns>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_RollbackTrx")]
        private static extern int RollBackTransactionCore(int amount, string track2);

        public void RollBackTransaction(int amount)
        {
            // Uses the same null track2 convention; the amount is in kopecks.
            CheckError(() => RollBackTransactionCore(amount, null));
        }
        #endregion

        #region CardAuthorize13

        /// <summary>
        /// Provides purchase transaction
        /// </summary>
        /// <param name="track2">Track2 с карты</param>
        /// <param name="authAnswer">AUTHANSWER structure</param>
        /// <returns></returns>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_card_authorize13")]
        private static extern int CardAuthorizeCore(string track2, ref AuthAnswer13 authAnswer);

        /// <summary>
        /// Транзакция авторизации карты.
        /// </summary>
        /// <param name="authAnswer">Свойства транзакции.</param>
        /// <param name="track2">Трек 2.</param>
        /// <returns></returns>
        /// <exception cref="PilotNtDriverAdapterException">Исключение адаптера.</exception>
        private AuthAnswer13 CardAuthorize(AuthAnswer13 authAnswer, string track2)
        {
            // The struct is passed by ref, so the driver fills in the result fields, and the
            // lambda captures the local copy that is returned below.
            CheckError(() => CardAuthorizeCore(track2, ref authAnswer));

            return authAnswer;
        }

        #endregion

        #region CloseDay
        /// <summary>
        /// Close business day and print statistics
        /// </summary>
        /// <param name="authAnswer"></param>
        /// <returns></returns>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_close_day")]
        private static extern int CloseDayCore(ref AuthAnswer authAnswer);

        public AuthAnswer CloseDay()
        {
            // Close day sends transaction type 7 (CancelAuthorization) rather than None.
            var authAnswer = new AuthAnswer
            {
                TransactionType = TransactionType.CancelAuthorization
            };

            // The driver may set Cheque to unmanaged memory; pass the result to
            // GlobalFree(AuthAnswer) to read the text and release it.
            CheckError(() => CloseDayCore(ref authAnswer));

            return authAnswer;
        }
        #endregion

        #region GetStatistics
        /// <summary>
        /// Print statistics without settlement
        /// </summary>
        /// <param name="authAnswer"></param>
        /// <returns></returns>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_get_statistics")]
        private static extern int GetStatisticsCore(ref AuthAnswer authAnswer);

        public AuthAnswer GetStatistics()
        {
            var authAnswer = new AuthAnswer
            {
                TransactionType = TransactionType.None
            };
            
            // As with CloseDay, the returned Cheque pointer should be released through
            // GlobalFree(AuthAnswer).
            CheckError(() => GetStatisticsCore(ref authAnswer));

            return authAnswer;
        }
        #endregion

        #region SetConfigData
        /// <summary>
        /// Передаёт в драйвер параметры конфигурации.
        /// </summary>
        /// <param name="pConfData">Строка конфигурации в формате <i>name1</i>=<i>val1</i>;<i>name2</i>=<i>val2</i>;</param>
        /// <returns>Код завершения операции.</returns>
        /// <remarks>
        /// Передача строки конфигурации отменяет действие параметров, заданных в файле списка параметров!
        /// </remarks>
        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_SetConfigData")]
        private static extern int SetConfigDataCore(StringBuilder pConfData);

        public void SetConfigData(PilotNtConfigData pilotNtConfigData)
        {
            // Sending the string replaces the parameters set in the driver's parameter file, as
            // the remark above the import states.
            CheckError(() => SetConfigDataCore(GetFormattedConfigData(pilotNtConfigData)));
        }

        #endregion

        #region GlobalFree

        /// <summary>
        /// Освободить память ссылки из свойства <see cref="AuthAnswer.Cheque"/>.
        /// Неуправляемый объект необходимо освободить.
        /// </summary>
        /// <param name="authAnswer">Отклик транзакции.</param>
        /// <returns>Строка в свойстве <see cref="AuthAnswer.Cheque"/>.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Reads Cheque as an ANSI string, then frees the handle. A zero pointer yields null, so
        /// nothing is freed; calling this twice on the same answer frees the same handle twice.
        /// </summary>
        public string GlobalFree(AuthAnswer authAnswer)
        {
            var result = Marshal.PtrToStringAnsi(authAnswer.Cheque);

            if (result != null)
            {
                GlobalFree(authAnswer.Cheque);
            }

            return result;
        }

        #endregion

        #region IDisposable

        private bool _disposed = false;

        /// <summary>
        /// Деструктор.
        /// </summary>
        ~PilotNtDriverAdapter()
        {
            // Runs _Done on the finalizer thread if Dispose was never called.
            DisposeUnmanagedResources();
        }

        /// <summary>
        /// Освобождение всех неуправляемых ресурсов.
        /// </summary>
        public void Dispose()
        {
            DisposeUnmanagedResources();
            // Once _Done has run, the finalizer has no work left, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        [DllImport(DriverDll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_Done")]
        private static extern void DisposeCore();

        /// <summary>
        /// Освобождение всех неуправляемых ресурсов.
        /// </summary>
        private void DisposeUnmanagedResources()
        {
            // The flag keeps _Done to a single call across Dispose and the finalizer; it is not
            // synchronized between threads.
            if (!_disposed)
            {
                DisposeCore();
                _disposed = true;
            }
        }

        #endregion

        #region SetDllDirectory

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="driverFolderPath">Полный путь к папке драйвера.</param>
        public PilotNtDriverAdapter(string driverFolderPath)
        {
            // Must run before the first driver call so that pilot_nt.dll is loaded from this
            // folder. The returned success flag is not checked.
            SetDllDirectory(driverFolderPath);
        }

        #endregion

        #region Методы транзакции

        /// <summary>
        /// Покупка товара без хэша.
        /// </summary>
        /// <param name="amount">Сумма к оплате.</param>
        /// <param name="department">Подразделение.</param>
        /// <returns></returns>
        /// <exception cref="PilotNtDriverAdapterException">Исключение адаптера.</exception>
        public AuthAnswer13 AuthorizePurchase(int amount, int department = 0)
        {
            // Department is cast to uint, so a negative value wraps, for example -1 becomes
            // 4294967295.
            var authAnswer = new AuthAnswer13
            {
                ans = new AuthAnswer
                {
                    TransactionType = TransactionType.Purchase,
                    Amount = amount
                },
                Department = (uint)department
            };

            return CardAuthorize(authAnswer, null);
        }

        /// <summary>
        /// Покупка товара с хэшем.
        /// </summary>
        /// <param name="amount">Сумма к оплате.</param>
        /// <param name="hash">Хэш.</param>
        /// <param name="department">Подразделение.</param>
        /// <returns></returns>
        /// <exception cref="PilotNtDriverAdapterException">Исключение адаптера.</exception>
        public AuthAnswer13 AuthorizePurchaseWithHash(int amount, string hash, int department = 0)
        {
            var authAnswer = new AuthAnswer13
            {
                ans = new AuthAnswer
                {
                    TransactionType = TransactionType.Purchase,
                    Amount = amount
                },
                Department = (uint)department,
                Hash = hash
            };

            return CardAuthorize(authAnswer, null);
        }

        /// <summary>
        /// Возврат без карты по RRN.
        /// </summary>
        /// <param name="amount">Сумма к оплате.</param>
        /// <param name="rrn">Ретриваль-рефернс-номер транзакции.</param>
        /// <param name="department">Подразделение.</param>
        /// <returns></returns>
        /// <exception cref="PilotNtDriverAdapterException">Исключение адаптера.</exception>
        public AuthAnswer13 AuthorizeRefund(int amount, string rrn, int department = 0)
        {
            var authAnswer = new AuthAnswer13
            {
                ans = new AuthAnswer
                {
                    TransactionType = TransactionType.Refund,
                    Amount = amount
                },
                Department = (uint)department,
                RRN = rrn
            };

            // A refund sends the request string in place of track2, so the driver finds the
            // original operation by its RRN without a card; the RRN field holds at most 12
            // characters.
            return CardAuthorize(authAnswer, RequestCancelWithoutCard);
        }

        #endregion

        #region Проверка ошибок

        // ReSharper disable once InconsistentNaming
        private const string RequestCancelWithoutCard = "QSELECT";

        /// <summary>
        /// Проверка кода результата.
        /// </summary>
        /// <param name="action">Анализируемый метод.</param>
        /// <exception cref="PilotNtDriverAdapterException">Исключение адаптера.</exception>
        private void CheckError(Func<int> action)
        {
            // The delegate runs the native call here; any out or ref results are written before
            // the code is checked.
            var resultCode = action.Invoke();

            // SPASIBO (4353) is treated like success, so the caller gets no exception and has to
            // inspect the answer itself.
            if (!IsSpasiboFirstCall(resultCode) && resultCode != ResultCodes.SUCCESS)
            {
                // The exception message is built from the text below plus the numeric code, and
                // ResultCode keeps the raw value.
                throw new PilotNtDriverAdapterException(resultCode, GetMessage(resultCode));
            }
        }

        /// <summary>
        /// Поиск текста по коду результата.
        /// </summary>
        /// <param name="resultCode">Код результата.</param>
        /// <returns>Текст описания.</returns>
        private string GetMessage(int resultCode)
        {
            // Any code without its own case, including ones defined in ResultCodes, gets the
            // generic message.
            switch (resultCode)
            {
                case ResultCodes.USER_CANCEL:
                    return "Клиент отказался от выполнения операции";

                case ResultCodes.TIMEOUT_CANCEL:
                    return "Истек период ожидания реакции клиента";
                case ResultCodes.NOPINPAD:
                    return "Терминал не подключен. \nПроверьте кабели, ведущие к терминалу и перезагрузите терминал.";
                case ResultCodes.CARD_EXPIRED:
                    return "Срок действия карты истек";
                case ResultCodes.CARD_EXTRACTED:
                    return "Карта преждевременно извлечена. \nПопробуйте провести операцию еще раз";
                case ResultCodes.TIMEOUT_CANCEL_PINPAD:
                    return "Превышено время ожидания операции от терминала";
                case ResultCodes.PIN_LOCKED:
                    return "ПИН блокирован. \nВоспользуйтесь другой картой";
                case ResultCodes.NO_MONEY:
                    return "Недостаточно средств";
                case ResultCodes.NO_LINK:
                    return "Нет связи с банком. \nПерезагрузите терминал и кассу (при наличии) и выполните операцию СВЕРКА ИТОГОВ.";
                default:
                    return "При работе с банковским терминалом произошла ошибка";
            }
        }

        /// <summary>
        /// Получение отформатированных данных конфигурации.
        /// </summary>
        /// <param name="pilotNtConfigData">Объект конфигурации.</param>
        /// <returns>Конфигурационная строка.</returns>
        private StringBuilder GetFormattedConfigData(PilotNtConfigData pilotNtConfigData)
        {
            // Every public instance property becomes one name=value pair, in the order reflection
            // returns them; that order is not guaranteed.
            var properties = pilotNtConfigData.GetType().GetProperties();
            var builder = new StringBuilder();

            foreach (var property in properties)
            {
                // A null property value would throw a NullReferenceException on the next line.
                var propertyValue = property.GetValue(pilotNtConfigData, null);

                if (propertyValue.GetType() == typeof(bool))
                {
                    // Booleans are written as 1 or 0, for example ShowScreens=1;PinpadLog=1; for
                    // the defaults.
                    propertyValue = (bool)propertyValue
                        ? 1
                        : 0;
                }

                // Other values use their default ToString, which depends on the current culture.
                builder.Append($"{property.Name}={propertyValue};");
            }

            return builder;
        }

        /// <summary>
        /// Проверка, является ли первый вызов бонусной оплаты спасибо.
        /// </summary>
        /// <param name="resultCode">Код результата.</param>
        /// <returns>true - является, false - не является.</returns>
        private static bool IsSpasiboFirstCall(int resultCode)
        {
            return resultCode == ResultCodes.SPASIBO;
        }

        #endregion
    }
}
