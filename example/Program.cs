using System;
using Microsoft.Win32.SafeHandles;
using NIXIE_CTRL_Library;

namespace NIXIE_CTRL_Example
{
	class Program
	{
		/// <summary>
		/// Opens the controller, sets its clock, shows the digits given as the argument on unit 1,
		/// hours and minutes on unit 2, the digits on units 1 and 2 at once, and closes it.
		/// </summary>
		static int Main(string[] args)
		{
			// A console program has no window to receive device notifications.
			SafeFileHandle HandleToUSBDevice = NIXIE_CTRL.openNixieCtrl(IntPtr.Zero);
			if(HandleToUSBDevice == null){
				Console.WriteLine("No nixie controller found.");
				return 1;
			}

			DateTime now = DateTime.Now;
			Console.WriteLine("setRTCDateTime: " + NIXIE_CTRL.setRTCDateTime(HandleToUSBDevice, now.Year, now.Month, now.Day, (int)now.DayOfWeek, now.Hour, now.Minute, now.Second));

			// Tubes are counted from the right, so the last digit goes to index 0.
			string digits = (args.Length > 0) ? args[0] : "1234";
			int nixie_num = Math.Min(digits.Length, 4);
			byte[] number = new byte[nixie_num];
			byte[] ctrl1 = new byte[nixie_num];
			byte[,] numbers = new byte[2, nixie_num];
			byte[,] ctrl1s = new byte[2, nixie_num];
			for(int i=0; i<nixie_num; i++){
				char c = digits[digits.Length-1-i];
				number[i] = Char.IsDigit(c) ? (byte)(c - '0') : (byte)0xFF;
				numbers[0, i] = number[i];
				numbers[1, i] = number[i];
			}
			Console.WriteLine("setNumber: " + NIXIE_CTRL.setNumber(HandleToUSBDevice, 1, number, ctrl1, nixie_num));

			NIXIE_CTRL.NIXIE_DATE_FORMAT[] format_type = {
				NIXIE_CTRL.NIXIE_DATE_FORMAT.MINUTE_xX, NIXIE_CTRL.NIXIE_DATE_FORMAT.MINUTE_Xx,
				NIXIE_CTRL.NIXIE_DATE_FORMAT.HOUR_xX, NIXIE_CTRL.NIXIE_DATE_FORMAT.HOUR_Xx };
			Console.WriteLine("setDateFormat: " + NIXIE_CTRL.setDateFormat(HandleToUSBDevice, 2, format_type, new byte[4], 4));

			Console.WriteLine("setNumberFast: " + NIXIE_CTRL.setNumberFast(HandleToUSBDevice, numbers, ctrl1s, 2, nixie_num));

			Console.WriteLine("closeNixieCtrl: " + NIXIE_CTRL.closeNixieCtrl(HandleToUSBDevice));
			return 0;
		}
	}
}
