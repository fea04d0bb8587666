/*
 * Checks the nixie controller library against a folder named by NIXIE_HID_DIR, where each file
 * named after a hardware ID counts as a plugged device and whatever the library writes to the
 * controller lands in that file. The constructor empties the folder before each test, Plug adds
 * devices, and OpenController plugs the controller and keeps its handle so Dispose can close it.
 * Each write test then reads the controller's file back through Report and compares its leading
 * bytes with the expected report.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using NIXIE_CTRL_Library;
using Xunit;

// The tests share the stand-in's device folder and the library's static device path.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NIXIE_CTRL_Tests
{
	public class NIXIE_CTRLTests : IDisposable
	{
		/// <summary>
		/// openNixieCtrl must pick this ID and skip c_OTHER_DEVICE, which is listed but is not a
		/// controller.
		/// </summary>
		private const string c_CONTROLLER = "HID#VID_22EA&PID_002B&REV_0100";
		private const string c_OTHER_DEVICE = "HID#VID_046D&PID_C52B";

		private readonly string DeviceDir = Environment.GetEnvironmentVariable("NIXIE_HID_DIR");
		private SafeFileHandle HandleToUSBDevice = null;

		public NIXIE_CTRLTests()
		{
			// Deleting and recreating the folder gives each test an empty device list;
			// NIXIE_HID_DIR must be set, because CreateDirectory throws on a null path.
			if (Directory.Exists(DeviceDir)){
				Directory.Delete(DeviceDir, true);
			}
			Directory.CreateDirectory(DeviceDir);
		}

		public void Dispose()
		{
			// HandleToUSBDevice stays null in tests that never call OpenController, and closing
			// null just returns -1.
			NIXIE_CTRL.closeNixieCtrl(HandleToUSBDevice);
		}

		private void Plug(string hardwareId)
		{
			// An empty file is enough to list a device, so Report later sees only what the library
			// wrote into it.
			File.WriteAllBytes(Path.Combine(DeviceDir, hardwareId), new byte[0]);
		}

		private SafeFileHandle OpenController()
		{
			Plug(c_CONTROLLER);
			HandleToUSBDevice = NIXIE_CTRL.openNixieCtrl(IntPtr.Zero);
			Assert.NotNull(HandleToUSBDevice);
			return HandleToUSBDevice;
		}

		// The one report that reached the controller, with the 65-byte size checked.
		private byte[] Report()
		{
			byte[] written = File.ReadAllBytes(Path.Combine(DeviceDir, c_CONTROLLER));
			Assert.Equal(65, written.Length);
			return written;
		}

		[Fact]
		public void NullHandleIsRejected()
		{
			Assert.Equal(-1, NIXIE_CTRL.closeNixieCtrl(null));
			Assert.Equal(-1, NIXIE_CTRL.setRTCDateTime(null, 2026, 12, 13, 0, 12, 34, 56));
			Assert.Equal(-1, NIXIE_CTRL.setNumber(null, 1, new byte[] { 1 }, new byte[] { 0 }, 1));
			Assert.Equal(-1, NIXIE_CTRL.setDateFormat(null, 1, new[] { NIXIE_CTRL.NIXIE_DATE_FORMAT.HOUR_Xx }, new byte[] { 0 }, 1));
			Assert.Equal(-1, NIXIE_CTRL.setNumberFast(null, new byte[4, 4], new byte[4, 4], 1, 1));
		}

		[Fact]
		public void OpenFindsControllerAfterOtherDeviceAndClose()
		{
			Plug(c_OTHER_DEVICE);
			Plug(c_CONTROLLER);

			SafeFileHandle handle = NIXIE_CTRL.openNixieCtrl(IntPtr.Zero);

			Assert.NotNull(handle);
			Assert.Equal(0, NIXIE_CTRL.closeNixieCtrl(handle));
		}

		[Fact]
		public void OpenWithoutUsableControllerGivesNull()
		{
			// Neither an empty folder nor a folder holding only the other device yields a
			// controller.
			Assert.Null(NIXIE_CTRL.openNixieCtrl(IntPtr.Zero));

			Plug(c_OTHER_DEVICE);
			Assert.Null(NIXIE_CTRL.openNixieCtrl(IntPtr.Zero));

			// The controller is listed, but its file is gone when it is opened.
			File.CreateSymbolicLink(Path.Combine(DeviceDir, c_CONTROLLER), Path.Combine(DeviceDir, "gone"));
			Assert.Null(NIXIE_CTRL.openNixieCtrl(IntPtr.Zero));
		}

		[Fact]
		public void SetRTCDateTimeSendsClock()
		{
			Assert.Equal(0, NIXIE_CTRL.setRTCDateTime(OpenController(), 2026, 12, 13, 0, 12, 34, 56));

			// Expected layout: 0x00, 0x21, then second 56, minute 34, hour 12, day of week 0, day
			// 13, month 12, and year 2026 sent as 26.
			Assert.Equal(new byte[] { 0x00, 0x21, 56, 34, 12, 0, 13, 12, 26, 0 }, Report().Take(10));
		}

		[Fact]
		public void SetNumberSendsDigitsAndMapsControlFlags()
		{
			byte[] number = { 1, 2, 3, 4 };
			byte[] ctrl1 = { 0x03, 0x04, 0x08, 0x30 };

			Assert.Equal(0, NIXIE_CTRL.setNumber(OpenController(), 15, number, ctrl1, 4));

			// Unit 15 follows the 0x22, then the four digits, then the flags: 0x03 and 0x30 pass
			// unchanged, while 0x04 becomes 0x05 and 0x08 becomes 0x0a.
			Assert.Equal(new byte[] { 0x00, 0x22, 15, 1, 2, 3, 4, 0x03, 0x05, 0x0a, 0x30, 0, 0, 0, 0, 0 }, Report().Take(16));
		}

		[Fact]
		public void SetDateFormatSendsDatePartsAndControl2Flags()
		{
			NIXIE_CTRL.NIXIE_DATE_FORMAT[] format_type = {
				NIXIE_CTRL.NIXIE_DATE_FORMAT.HOUR_Xx, NIXIE_CTRL.NIXIE_DATE_FORMAT.HOUR_xX,
				NIXIE_CTRL.NIXIE_DATE_FORMAT.MINUTE_Xx, NIXIE_CTRL.NIXIE_DATE_FORMAT.MINUTE_xX };
			byte[] ctrl1 = { 0x01, 0x04, 0x08, 0x20 };

			Assert.Equal(0, NIXIE_CTRL.setDateFormat(OpenController(), 8, format_type, ctrl1, 4));

			// Every digit is 0xFF. The flags map as in setNumber, except that 0x20 comes out as
			// 0x00, and the four formats follow as 0x09, 0x1a, 0x1b and 0x2c.
			Assert.Equal(new byte[] { 0x00, 0x22, 8, 0xFF, 0xFF, 0xFF, 0xFF, 0x01, 0x05, 0x0a, 0x00, 0x09, 0x1a, 0x1b, 0x2c, 0 }, Report().Take(16));
		}

		[Fact]
		public void SetNumberFastSendsUnitsAndLeavesTheRestBlank()
		{
			byte[,] number = { { 1, 2, 3, 4 }, { 5, 6, 7, 8 } };
			byte[,] ctrl1 = { { 0x04, 0, 0, 0 }, { 0, 0, 0x08, 0 } };

			Assert.Equal(0, NIXIE_CTRL.setNumberFast(OpenController(), number, ctrl1, 2, 3));

			// Each unit takes 12 bytes: four digits, padded with 0xFF past nixie_num, then its
			// flags. Units 3 and 4 are blank, and 2 + 4 × 12 + 15 fills the 65-byte report.
			byte[] blankUnit = { 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0, 0, 0 };
			byte[] expected = new byte[] { 0x00, 0x23 }
				.Concat(new byte[] { 1, 2, 3, 0xFF, 0x05, 0, 0, 0, 0, 0, 0, 0 })
				.Concat(new byte[] { 5, 6, 7, 0xFF, 0, 0, 0x0a, 0, 0, 0, 0, 0 })
				.Concat(blankUnit).Concat(blankUnit).Concat(new byte[15]).ToArray();
			Assert.Equal(expected, Report());
		}

		[Fact]
		public void BadUnitOrShortArraysWriteNothing()
		{
			SafeFileHandle handle = OpenController();
			byte[] four = { 1, 2, 3, 4 };
			NIXIE_CTRL.NIXIE_DATE_FORMAT[] formats = { NIXIE_CTRL.NIXIE_DATE_FORMAT.DAY_Xx, NIXIE_CTRL.NIXIE_DATE_FORMAT.DAY_xX };

			// Units must lie in 1..15. A ctrl1 or format_type shorter than nixie_num, or a number
			// array with fewer rows than the unit count, is also rejected with -1.
			Assert.Equal(-1, NIXIE_CTRL.setNumber(handle, 0, four, four, 4));
			Assert.Equal(-1, NIXIE_CTRL.setNumber(handle, 16, four, four, 4));
			Assert.Equal(-1, NIXIE_CTRL.setDateFormat(handle, 0, formats, four, 2));
			Assert.Equal(-1, NIXIE_CTRL.setDateFormat(handle, 16, formats, four, 2));
			Assert.Equal(-1, NIXIE_CTRL.setNumber(handle, 1, four, new byte[] { 0, 0 }, 3));
			Assert.Equal(-1, NIXIE_CTRL.setDateFormat(handle, 1, formats, four, 3));
			Assert.Equal(-1, NIXIE_CTRL.setNumberFast(handle, new byte[1, 4], new byte[4, 4], 2, 4));

			// An empty file shows that every rejection happened before anything was written.
			Assert.Empty(File.ReadAllBytes(Path.Combine(DeviceDir, c_CONTROLLER)));
		}
	}
}
