/*
 * Lists the kinds of data that can be requested as one enum, with each member tied to an explicit
 * integer so that its value stays fixed.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
	/// <summary>
	/// The values run without gaps from 0 to 40, and every member sets its own number, so inserting
	/// or reordering members leaves existing values unchanged. Changing one member's number alters
	/// which integer a stored or passed value maps to.
	/// </summary>
	public enum DataType
	{
		LibfptrDtStatus = 0,
		LibfptrDtCashSum = 1,
		LibfptrDtUnitVersion = 2,
		LibfptrDtPictureInfo = 3,
		LibfptrDtLicenseActivated = 4,
		LibfptrDtRegistrationsSum = 5,
		LibfptrDtRegistrationsCount = 6,
		LibfptrDtPaymentSum = 7,
		LibfptrDtCashinSum = 8,
		LibfptrDtCashinCount = 9,
		LibfptrDtCashoutSum = 10,
		LibfptrDtCashoutCount = 11,
		LibfptrDtRevenue = 12,
		LibfptrDtDateTime = 13,
		LibfptrDtShiftState = 14,
		LibfptrDtReceiptState = 15,
		LibfptrDtSerialNumber = 16,
		LibfptrDtModelInfo = 17,
		LibfptrDtReceiptLineLength = 18,
		LibfptrDtCutterResource = 19,
		LibfptrDtStepResource = 20,
		LibfptrDtTermalResource = 21,
		LibfptrDtEnvdMode = 22,
		LibfptrDtShiftTaxSum = 23,
		LibfptrDtReceiptTaxSum = 24,
		LibfptrDtNonNullableSum = 25,
		LibfptrDtReceiptCount = 26,
		LibfptrDtCancellationCountAll = 27,
		LibfptrDtCancellationSum = 28,
		LibfptrDtCancellationSumAll = 29,
		LibfptrDtPowerSourceState = 30,
		LibfptrDtCancellationCount = 31,
		LibfptrDtNonNullableSumByPayments = 32,
		LibfptrDtPrinterTemperature = 33,
		LibfptrDtFatalStatus = 34,
		LibfptrDtMacAddress = 35,
		LibfptrDtDeviceUptime = 36,
		LibfptrDtReceiptByteCount = 37,
		LibfptrDtDiscountAndSurchargeSum = 38,
		LibfptrDtLkUserCode = 39,
		LibfptrDtLastSentOfdDocumentDateTime = 40,
	}
}
