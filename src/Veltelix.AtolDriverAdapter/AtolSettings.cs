namespace Veltelix.AtolDriverAdapter
{
	using Veltelix.AtolDriverAdapter.Enum;

	/// <summary>
	/// Connection settings for the cash register driver. Nullable enum members mean a value is not
	/// set, so a null leaves that parameter out. Serial fields (baud rate, bits, stop bits, parity,
	/// COM file) apply to a serial link, IP and MAC fields to a network link, and UsbDevicePath to
	/// USB. Passwords stay plain strings.
	/// </summary>
	public class AtolSettings
	{
		/// <summary>
		/// путь к файлу драйвера атол
		/// </summary>
		public string LibraryPath { get; set; }

		/// <summary>
		/// Модель фискального регистратора
		/// </summary>
		public SettingsModel? Model { get; set; }

		/// <summary>
		/// Порт
		/// </summary>
		public SettingsPort? Port { get; set; }

		/// <summary>
		/// Пароль системного администратора
		/// </summary>
		public string AccessPassword { get; set; }

		/// <summary>
		/// Пароль пользователя
		/// </summary>
		public string UserPassword { get; set; }

		/// <summary>
		/// Канал обмена с ОФД
		/// </summary>
		public SettingsOfdChannel? OfdChannel { get; set; }

		/// <summary>
		/// Скорость обмена с ФР
		/// </summary>
		public SettingsBaudRate? BaudRate { get; set; }

		/// <summary>
		/// Количество бит в посылке
		/// </summary>
		public SettingsBits? Bits { get; set; }

		/// <summary>
		/// Количество стоп-бит в посылке
		/// </summary>
		public SettingsStopBits? StopBits { get; set; }

		/// <summary>
		/// Количество бит четности в посылке
		/// </summary>
		public SettingsParity? Parity { get; set; }

		/// <summary>
		/// виртуальный COM порт		
		/// </summary>
		public string ComFile { get; set; }

		/// <summary>
		/// путь к usb устройству
		/// </summary>
		public string UsbDevicePath { get; set; }

		/// <summary>
		/// ip адрес
		/// </summary>
		public string IPAddress { get; set; }

		/// <summary>
		/// ip порт
		/// </summary>
		public string IPPort { get; set; }

		/// <summary>
		/// mac адрес
		/// </summary>
		public string MACAddress { get; set; }
	}
}
