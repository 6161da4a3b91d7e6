namespace Veltelix.AtolDriverAdapter
{
	using System;

	using Veltelix.AtolDriverAdapter.Enum;

	/// <summary>
	/// Shift state as read from the register. The meaning of ShiftNumber depends on ShiftState, so
	/// read both together rather than trusting the number alone.
	/// </summary>
	public class AtolShiftState
	{
		/// <summary>
		/// - если текущее состояние смены = COMMON_LIBFPTR_SS_EXPIRED  смена закрыта, открыта новая смена. <br/>
		/// - если текущее состояние смены = COMMON_LIBFPTR_SS_CLOSED  смена закрыта. <br/>
		/// - если текущее состояние смены = COMMON_LIBFPTR_SS_OPENED  смена открыта, время с момента ее открытия не превысило 24 часа.
		/// </summary>
		public ShiftState ShiftState { get; set; }

		/// <summary>
		/// - номер открытой смены, если текущее состояние смены = COMMON_LIBFPTR_SS_EXPIRED или COMMON_LIBFPTR_SS_OPENED. <br/>
		/// - номер последней закрытой смены, если текущее состояние смены = COMMON_LIBFPTR_SS_EXPIRED <br/>
		/// - 0, если текущее состояние смены = COMMON_LIBFPTR_SS_CLOSED
		/// </summary>
		public int ShiftNumber { get; set; }

		/// <summary>
		/// Has no documented meaning for a closed shift, where it may stay at its default value.
		/// </summary>
		public DateTime ShiftOpeningTime { get; set; }
	}
}
