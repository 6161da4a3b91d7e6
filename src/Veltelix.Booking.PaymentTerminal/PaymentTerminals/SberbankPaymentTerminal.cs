/*
 * Runs purchases, refunds and day closing through a pilot_nt driver adapter, with the department
 * chosen from the configured mode and card kind. A purchase is authorized and suspended, then its
 * receipt is printed, and only then is it committed. If printing throws, the purchase is rolled
 * back instead. Amounts go to the driver in minor units and come back in major units.
 */
using System;

using Veltelix.Booking.PaymentTerminal.Enums;
using Veltelix.Booking.PaymentTerminal.Models;
using Veltelix.Logger;
using Veltelix.SberbankPilotNtDriverAdapter;
using Veltelix.SberbankPilotNtDriverAdapter.Model;

namespace Veltelix.Booking.PaymentTerminal.PaymentTerminals
{
	public class SberbankPaymentTerminal : IPaymentTerminal
	{
		private readonly ILogger _logger;
		private readonly string _driverFolderPath;
		private readonly SberbankTerminalMode _sberbankTerminalMode;
		private readonly int? _bookingCardDepartment;
		private readonly int? _bookingPushkinCardDepartment;
		private IPilotNtDriverAdapter _pilotNtDriverAdapter;
		private const int DefaultDepartment = 0;
		private const int ManualDepartmentSelection = 255;

		/// <summary>
		/// SberbankTerminalMode must be set, since .Value throws InvalidOperationException on null.
		/// Driver construction failures are logged and rethrown, so the factory call fails.
		/// </summary>
		public SberbankPaymentTerminal(PaymentTerminalParameters parameters, ILogger logger)
		{
			_driverFolderPath = parameters.DriverFolderPath;
			_sberbankTerminalMode = parameters.SberbankTerminalMode.Value;
			_bookingCardDepartment = parameters.SberbankBookingCardDepartment;
			_bookingPushkinCardDepartment = parameters.SberbankBookingPushkinCardDepartment;
            _logger = logger;

			try
			{
				_pilotNtDriverAdapter = new PilotNtDriverAdapter(parameters.DriverFolderPath);
			}
			catch(Exception ex)
			{
				_logger.Write(new { Exception = ex.UnwindEx(), Message = "Can't initialize pilot_nt driver" }, new[] { LogLevel.Error.ConvertToTag() });
				throw;
			}
		}

		/// <summary>
		/// Creates the adapter only if it is null, then applies config data and runs TestPinPad;
		/// exceptions from either propagate to StartService.
		/// </summary>
		public void Initialize()
		{
			if(_pilotNtDriverAdapter == null)
			{
				_pilotNtDriverAdapter = new PilotNtDriverAdapter(_driverFolderPath);
			}

			_pilotNtDriverAdapter.SetConfigData(new PilotNtConfigData()
			{
				ShowScreens = true,
				PinpadLog = true
			});

			_pilotNtDriverAdapter.TestPinPad();
		}

		public PayResponse Pay(PayRequest request, Action<string> printReceipt)
		{
			int department = GetDepartment(request.PaymentType);
			int amount = ConvertToMinorUnits(request.Amount);
			AuthAnswer13 result = _pilotNtDriverAdapter.AuthorizePurchase(amount, department);
            // Suspending before printing leaves the authorized purchase open until the slip
            // prints, so a printer failure can still roll it back.
            _pilotNtDriverAdapter.SuspendTransaction(amount);

			// GlobalFree yields the receipt text; an empty receipt skips printing and goes
			// straight to commit.
			string receipt = _pilotNtDriverAdapter.GlobalFree(result.ans);
			if(!string.IsNullOrEmpty(receipt))
			{
				try
				{
					printReceipt.Invoke(receipt);
				}
				catch(Exception)
				{
					// Rolls back the suspended purchase, then rethrows, so no PayResponse is
					// returned.
					_pilotNtDriverAdapter.RollBackTransaction(amount);
					throw;
				}
			}

			_pilotNtDriverAdapter.CommitTransaction(amount);

			return new PayResponse()
			{
				Amount = ConvertToMajorUnits(result.ans.Amount),
				Rrn = result.RRN
			};
		}

		public RefundResponse Refund(RefundRequest request, Action<string> printReceipt)
		{
			int department = GetDepartment(request.PaymentType);
			int amount = ConvertToMinorUnits(request.Amount);
			AuthAnswer13 result = _pilotNtDriverAdapter.AuthorizeRefund(amount, request.Rrn, department);
			string receipt = _pilotNtDriverAdapter.GlobalFree(result.ans);

			if(!string.IsNullOrEmpty(receipt))
			{
				// Refunds have no suspend, commit or rollback step, so a printing error propagates
				// directly.
				printReceipt.Invoke(receipt);
			}

			return new RefundResponse()
			{
				Amount = ConvertToMajorUnits(result.ans.Amount),
				Rrn = request.Rrn
			};
		}

		public void CloseShift(Action<string> printReceipt)
		{
			AuthAnswer answer = _pilotNtDriverAdapter.CloseDay();
			string receipt = _pilotNtDriverAdapter.GlobalFree(answer);

			if(string.IsNullOrEmpty(receipt))
			{
				return;
			}

			printReceipt.Invoke(receipt);
		}

		public void Dispose()
		{
			try
			{
				_pilotNtDriverAdapter?.Dispose();
			}
			catch(Exception ex)
			{
				// Dispose failures are logged and rethrown to the service's Dispose caller.
				_logger.Write(new { Exception = ex.UnwindEx(), Message = "Can't dispose pilot_nt driver" }, new[] { LogLevel.Error.ConvertToTag() });
				throw;
			}
		}

		/// <summary>
		/// Single mode sends 0 and manual mode sends the ManualDepartmentSelection constant, 255.
		/// Bound mode uses the department configured for the card kind, e.g. BookingPushkinCard
		/// returns SberbankBookingPushkinCardDepartment.
		/// </summary>
		private int GetDepartment(PaymentType paymentType)
		{
			switch(_sberbankTerminalMode)
			{
				case SberbankTerminalMode.Single:
					return DefaultDepartment;
				case SberbankTerminalMode.ManualDepartmentSelection:
					return ManualDepartmentSelection;
				case SberbankTerminalMode.BindDepartmentSelection:
					return GetBindDepartment(paymentType);
				default:
					throw new Exception($"SberbankTerminalMode {_sberbankTerminalMode} unsupported");
			}
		}

		/// <summary>
		/// The matching department must be configured, otherwise .Value throws
		/// InvalidOperationException at payment time.
		/// </summary>
		private int GetBindDepartment(PaymentType paymentType)
		{
			switch(paymentType)
			{
				case PaymentType.BookingCard:
					return _bookingCardDepartment.Value;
				case PaymentType.BookingPushkinCard:
					return _bookingPushkinCardDepartment.Value;
				default:
					throw new Exception($"PaymentType {paymentType} unsupported");
			}
		}

		/// <summary>
		/// Scales by 100 and truncates toward zero, e.g. 99.999 becomes 9999; results outside int
		/// range throw OverflowException.
		/// </summary>
		private int ConvertToMinorUnits(decimal amount)
		{
			return (int) (amount * 100);
		}

		private decimal ConvertToMajorUnits(int amount)
		{
			return (decimal) amount / 100;
		}
	}
}
