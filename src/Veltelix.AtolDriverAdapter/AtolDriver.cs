/*
 * Wraps one Kkt driver handle and runs every register operation the same way: Set writes input
 * values by Parameter id, one driver call performs the operation, and Check turns a non-zero
 * result into an exception. Reads go through Query, which sets the data type and calls QueryData,
 * and then the getters read the results from the same handle. Correction data given to
 * RegisterCorrectionInfo waits in fields and is written only by the next OpenReceipt.
 */
namespace Veltelix.AtolDriverAdapter
{
	using System;

	using AtolKkt;

	using Veltelix.AtolDriverAdapter.Enum;
	using Veltelix.AtolDriverAdapter.Model;

	/// <summary>
	/// Drives the register through the Atol driver library in driverPath: values go in by the ids of
	/// Parameter, data comes back by a DataType query, and a driver error becomes an exception that
	/// carries the driver's own message.
	/// </summary>
	public class AtolDriver : IDisposable
	{
		/// <summary>
		/// Device setting: encashment (the drawer emptied) when the shift is closed.
		/// </summary>
		private const int EncashmentSettingId = 1;

		/// <summary>
		/// Single driver handle: parameters written by Set and values read after Query all live on
		/// it, so a run of Set calls and its driver call must not interleave with another operation
		/// on the same instance.
		/// </summary>
		private readonly Kkt _kkt;

		// Correction data kept by RegisterCorrectionInfo and sent with the next receipt opened.
		private int? _correctionType;
		private string _correctionBasis;
		private string _correctionDocumentNumber;
		/// <summary>
		/// The date has no empty state; only _correctionType decides whether correction data is
		/// pending.
		/// </summary>
		private DateTime _correctionDate;

		/// <summary>
		/// Loads the driver from driverPath and sets only the ComFile setting; the device is not
		/// opened until Open is called.
		/// </summary>
		public AtolDriver(string driverPath, string comPort)
		{
			_kkt = new Kkt(driverPath);
			_kkt.SetSetting(nameof(AtolSettings.ComFile), comPort);
		}

		/// <summary>
		/// Passes every set value of the settings on to the driver; enums go by their numbers.
		/// </summary>
		public void SetSettings(AtolSettings settings)
		{
			// Reflection covers every public property, ComFile included, so a non-null ComFile
			// here is set again after the constructor's port. An enum member whose value is 2 is
			// sent as the string "2"; other values are sent through ToString.
			foreach (var property in typeof(AtolSettings).GetProperties())
			{
				var value = property.GetValue(settings);
				if (value != null)
					_kkt.SetSetting(property.Name, value is System.Enum ? Convert.ToInt32(value).ToString() : value.ToString());
			}
		}

		public void Open() => Check(_kkt.Open());

		public void Close() => Check(_kkt.Close());

		/// <summary>
		/// Releases the driver handle without calling Close first.
		/// </summary>
		public void Dispose() => _kkt.Dispose();

		/// <summary>
		/// Name and INN are written as parameters first, because the driver's OperatorLogin call
		/// takes them from the parameters already set.
		/// </summary>
		public void OperatorLogin(string name, string inn)
		{
			Set(Parameter.LibfptrOperatorName, name);
			Set(Parameter.LibfptrOperatorInn, inn);
			Check(_kkt.OperatorLogin());
		}

		public void OpenShift() => Check(_kkt.OpenShift());

		/// <summary>
		/// Closing the shift runs as a report of the close-shift type, so it gets Report's error
		/// check.
		/// </summary>
		public void CloseShift() => Report(ReportType.LibfptrRtCloseShift);

		public AtolShiftState GetShiftState()
		{
			// The query must come first, because the three getters below read the values it loaded
			// into _kkt.
			Query(DataType.LibfptrDtShiftState);
			return new AtolShiftState
			{
				ShiftState = (ShiftState)_kkt.GetParamInt((int)Parameter.LibfptrParamShiftState),
				ShiftNumber = _kkt.GetParamInt((int)Parameter.LibfptrParamShiftNumber),
				ShiftOpeningTime = _kkt.GetParamDateTime((int)Parameter.LibfptrParamDateTime)
			};
		}

		public void OpenReceipt(ReceiptType receiptType, string phoneOrEmail, bool onlyElectronically)
		{
			Set(Parameter.LibfptrParamReceiptType, receiptType);
			Set(Parameter.LibfptrParamReceiptElectronically, onlyElectronically);
			// A null or empty contact is not sent.
			if (!string.IsNullOrEmpty(phoneOrEmail))
				Set(Parameter.LibfptrBuyerEmailOrPhone, phoneOrEmail);
			// Pending correction data is written with this receipt's parameters and then cleared,
			// so it applies to one receipt only.
			if (_correctionType != null)
			{
				Set(Parameter.LibFptrCorrectionType, _correctionType.Value);
				Set(Parameter.LibfptrCorrectionBasis, _correctionBasis);
				Set(Parameter.LibfptrCorrectionDate, _correctionDate);
				Set(Parameter.LibfptrDocumentNumber, _correctionDocumentNumber);
				_correctionType = null;
			}

			Check(_kkt.OpenReceipt());
		}

		/// <summary>
		/// Keeps the correction data for the next OpenReceipt; correctionType is any enum with the
		/// values of tag 1173 (0 on one's own initiative, 1 by instruction).
		/// </summary>
		public void RegisterCorrectionInfo(string basis, string documentNumber, DateTime date, System.Enum correctionType)
		{
			_correctionBasis = basis;
			_correctionDocumentNumber = documentNumber;
			_correctionDate = date;
			// Convert.ToInt32 takes the enum's underlying number, so any enum type is accepted,
			// and a value of 1 is stored as 1. A non-null value marks the data as pending.
			_correctionType = Convert.ToInt32(correctionType);
		}

		public void RegisterPosition(Position position)
		{
			Set(Parameter.LibfptrParamCommodityName, position.Name);
			Set(Parameter.LibfptrParamPrice, position.Price);
			Set(Parameter.LibfptrParamQuantity, position.Quantity);
			Set(Parameter.LibfptrParamTaxType, position.TaxType);
			Set(Parameter.LibfptrParamInfoDiscountSum, position.Discount);
			Set(Parameter.LibfptrItemType, position.ItemType);
			// The agent tags go only with the supplier's INN.
			if (!string.IsNullOrEmpty(position.Inn))
			{
				Set(Parameter.LibfptrPositionParamAgentType, position.AgentType);
				Set(Parameter.LibfptrPositionParamInn, position.Inn);
			}

			Check(_kkt.RegisterPosition());
		}

		/// <summary>
		/// The payment type goes to the driver as its enum number, and the sum goes as an unchanged
		/// double.
		/// </summary>
		public void RegisterPayment(double sum, PaymentType paymentType)
		{
			Set(Parameter.LibfptrParamPaymentType, paymentType);
			Set(Parameter.LibfptrParamPaymentSum, sum);
			Check(_kkt.RegisterPayment());
		}

		public void PrintText(PrintTextParameters parameters)
		{
			Set(Parameter.LibfptrParamText, parameters.Text);
			Set(Parameter.LibfptrParamAlignment, parameters.Alignment);
			Set(Parameter.LibfptrParamTextWrap, parameters.TextWrap);
			Check(_kkt.PrintText());
		}

		public void CloseReceipt() => Check(_kkt.CloseReceipt());

		public void CancelReceipt() => Check(_kkt.CancelReceipt());

		public FnFFDVersion GetFfdVersion()
		{
			Query(DataType.LibfptrDtStatus);
			// The driver's integer is cast straight to FnFFDVersion, so a number with no matching
			// member still casts without error.
			return (FnFFDVersion)_kkt.GetParamInt((int)Parameter.LibfptrParamFnFfdVersion);
		}

		public void Report(ReportType reportType)
		{
			Set(Parameter.LibfptrParamReportType, reportType);
			Check(_kkt.Report());
		}

		public void CashIncome(double sum)
		{
			Set(Parameter.LibfptrParamSum, sum);
			Check(_kkt.CashIncome());
		}

		public void CashOutcome(double sum)
		{
			Set(Parameter.LibfptrParamSum, sum);
			Check(_kkt.CashOutcome());
		}

		public bool CheckDocumentClosed()
		{
			Query(DataType.LibfptrDtStatus);
			// Reads the document-closed flag from the status that was just queried.
			return Flag(Parameter.LibfptrParamDocumentClosed);
		}

		public void SetEncashmentParameter(bool performEncashment)
		{
			// Writes device setting EncashmentSettingId through WriteSetting, with 1 for true and
			// 0 for false.
			Set(Parameter.LibfptrParamSettingId, EncashmentSettingId);
			Set(Parameter.LibfptrParamSettingValue, performEncashment ? 1 : 0);
			Check(_kkt.WriteSetting());
		}

		public double GetCashSumInCashDrawer()
		{
			Query(DataType.LibfptrDtCashSum);
			// The cash-sum query fills the Sum parameter, which is read here as a double.
			return _kkt.GetParamDouble((int)Parameter.LibfptrParamSum);
		}

		public void BeginNonFiscalDocument() => Check(_kkt.BeginNonFiscalDocument());

		public void EndNonFiscalDocument() => Check(_kkt.EndNonFiscalDocument());

		public void PrintCliche() => Check(_kkt.PrintCliche());

		public void PrintPictureByNumber(PrintPictureByNumberParameters parameters)
		{
			Set(Parameter.LibfptrParamPictureNumber, parameters.PictureNumber);
			Set(Parameter.LibfptrParamAlignment, parameters.Alignment);
			Check(_kkt.PrintPicture());
		}

		public void PrintBarcode(PrintBarcodeParameters parameters)
		{
			Set(Parameter.LibfptrParamBarcode, parameters.Value);
			Set(Parameter.LibfptrParamBarcodeType, parameters.BarcodeType);
			Set(Parameter.LibfptrParamBarcodePrintText, parameters.BarcodePrintText);
			Set(Parameter.LibfptrParamAlignment, parameters.Alignment);
			Set(Parameter.LibfptrParamScale, parameters.Scale);
			Check(_kkt.PrintBarcode());
		}

		public DeviceStatus GetDeviceStatus()
		{
			// One status query feeds all ten fields, so every getter below reads from that single
			// result.
			Query(DataType.LibfptrDtStatus);
			return new DeviceStatus
			{
				DeviceDateTime = _kkt.GetParamDateTime((int)Parameter.LibfptrParamDateTime),
				ReceiptType = (ReceiptType)_kkt.GetParamInt((int)Parameter.LibfptrParamReceiptType),
				IsCashDrawerOpened = Flag(Parameter.LibfptrParamCashdrawerOpened),
				IsPaperPresent = Flag(Parameter.LibfptrParamReceiptPaperPresent),
				IsCoverOpened = Flag(Parameter.LibfptrParamCoverOpened),
				IsPrinterConnectionLost = Flag(Parameter.LibfptrParamPrinterConnectionLost),
				IsPrinterError = Flag(Parameter.LibfptrParamPrinterError),
				IsCutError = Flag(Parameter.LibfptrParamCutError),
				IsPrinterOverheat = Flag(Parameter.LibfptrParamPrinterOverheat),
				IsDeviceBlocked = Flag(Parameter.LibfptrParamBlocked)
			};
		}

		public FnInfo GetFnInfo()
		{
			Query(DataType.LibfptrDtStatus);
			return new FnInfo
			{
				FnNeedReplacement = Flag(Parameter.LibfptrParamFnNeedReplacement),
				FnExhausted = Flag(Parameter.LibfptrParamFnResourceExhausted),
				FnMemoryOverflow = Flag(Parameter.LibfptrParamFnMemoryOverflow),
				FnCriticalError = Flag(Parameter.LibfptrParamFnCriticalError),
				FnOfdTimeout = Flag(Parameter.LibfptrParamFnOfdTimeout)
			};
		}

		public OfdExchangeStatus GetOfdExchangeStatus()
		{
			// This query fills both the count of unsent documents and a date-time, which is read
			// from the DateTime parameter.
			Query(DataType.LibfptrDtLastSentOfdDocumentDateTime);
			return new OfdExchangeStatus
			{
				UnsentDocumentsCount = _kkt.GetParamInt((int)Parameter.LibfptrParamDocumentsCount),
				UnsentDocumentDateTime = _kkt.GetParamDateTime((int)Parameter.LibfptrParamDateTime)
			};
		}

		public void SetDateTime(DateTime dateTime)
		{
			Set(Parameter.LibfptrParamDateTime, dateTime);
			Check(_kkt.WriteDateTime());
		}

		/// <summary>
		/// Enums are sent as their int values, so a ReceiptType member becomes its number. Bools,
		/// doubles, strings and DateTimes go to SetParam as they are.
		/// </summary>
		private void Set(Parameter parameter, object value)
		{
			_kkt.SetParam((int)parameter, value is System.Enum ? Convert.ToInt32(value) : value);
		}

		private bool Flag(Parameter parameter) => _kkt.GetParamBool((int)parameter);

		/// <summary>
		/// Sets the data type and runs QueryData, and callers then read the results from _kkt right
		/// after this call.
		/// </summary>
		private void Query(DataType dataType)
		{
			Set(Parameter.LibfptrParamDataType, dataType);
			Check(_kkt.QueryData());
		}

		/// <summary>
		/// Any non-zero driver result, for example 1 or -1, throws a plain System.Exception whose
		/// message is the driver's ErrorDescription.
		/// </summary>
		private void Check(int result)
		{
			if (result != 0)
				throw new System.Exception(_kkt.ErrorDescription);
		}
	}
}
