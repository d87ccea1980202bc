/*
 * Drives a shown MainForm through its controls and private members, and checks its memo, board
 * registers and log files. Each test gets a new form and its own temp folder as the current
 * directory, so every log file a run writes lands there and is found by listing that folder. Pump
 * runs the message loop so that clicks and worker-thread updates take effect. Run renames each
 * finished file to .done, so the next Run's Single sees only the new one. The Logger and Log
 * helpers build the private TLogThread by reflection to test each log format without the board.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AIOAIONet;
using Xunit;

namespace MyNamespace.Tests
{
	/// <summary>
	/// Drives a real, shown MainForm against the stand-in board in stubs/, each test in a folder
	/// of its own, which is the working directory that the log files go to.
	/// </summary>
	public class MainFormTests : IDisposable
	{
		private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		/// <summary>
		/// Private window message that reports the logging backlog; Depth passes the depth in
		/// LParam.
		/// </summary>
		private const int AM_DEPTH = 0x400 + 0x98;
		/// <summary>
		/// Header row of the all-channels CSV, always with eight channel columns however many are
		/// sampled.
		/// </summary>
		private const string AllHeader = "\"Row#\",\"Ch0\",\"Ch1\",\"Ch2\",\"Ch3\",\"Ch4\",\"Ch5\",\"Ch6\",\"Ch7\"";

		private readonly MainForm form = new MainForm();
		private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public MainFormTests()
		{
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
			// Per-channel input volts that the tests expect back as readings, e.g.
			// 1.500,-2.000,0.250 for channels 0 to 2.
			Environment.SetEnvironmentVariable("AIOAIO_INPUT_VOLTS", "1.5,-2,0.25");
			form.Show();
			Pump(50);
		}

		public void Dispose()
		{
			// Stops any run still going so the worker has ended before the form is disposed.
			if (Get<Button>("StopButton").Enabled)
				Get<Button>("StopButton").PerformClick();
			Pump(50);
			form.Dispose();
			// Leaves the folder first so it is not in use when it is deleted.
			Directory.SetCurrentDirectory(Path.GetTempPath());
			Directory.Delete(dir, true);
		}

		private T Get<T>(string name) where T : Control
		{
			// Searches nested controls too; a wrong name throws on [0].
			return (T)form.Controls.Find(name, true)[0];
		}

		private static object Call(object target, string method, params object[] args)
		{
			// A Type as target means a static method, invoked with a null instance.
			Type type = target as Type ?? target.GetType();
			return type.GetMethod(method, AnyMember).Invoke(target is Type ? null : target, args);
		}

		private static uint In32(ulong iBoard, uint offset)
		{
			return (uint)Call(typeof(AIOAIO), "PIO_In32", iBoard, offset);
		}

		private static void Pump(int ms)
		{
			DateTime until = DateTime.Now.AddMilliseconds(ms);
			while (DateTime.Now < until)
			{
				// DoEvents lets clicks, posted messages and invoked worker updates run while the
				// test waits.
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}

		private string Memo => Get<TextBox>("LogMemo").Text;

		// Clicks Go, lets the board run, clicks Stop; answers the one file written.
		private string Run()
		{
			Get<Button>("GoButton").PerformClick();
			Pump(300);
			Get<Button>("StopButton").PerformClick();
			Pump(100);
			// Single throws if the run wrote no file or more than one.
			string file = Directory.GetFiles(dir).Single(f => !f.EndsWith(".done"));
			File.Move(file, file + ".done");
			return Path.GetFileName(file);
		}

		private string[] Rows(string file)
		{
			return File.ReadAllLines(Path.Combine(dir, file + ".done"));
		}

		// A user can only choose an enabled radio.
		private void Choose(string radio)
		{
			Assert.True(Get<RadioButton>(radio).Enabled);
			Get<RadioButton>(radio).PerformClick();
		}

		private void Depth(int depth)
		{
			// Calls WndProc directly, so the depth is handled synchronously before the next
			// assertion.
			Call(form, "WndProc", Message.Create(form.Handle, AM_DEPTH, IntPtr.Zero, (IntPtr)depth));
		}

		[Fact]
		public void StartListsEveryBoard()
		{
			ComboBox combo = Get<ComboBox>("DeviceCombo");
			Assert.Equal(new object[] { "[0] Stand-in A/D board 0", "[1] Stand-in A/D board 1" }, combo.Items.Cast<object>());
			Assert.Equal(0, combo.SelectedIndex);
		}

		[Fact]
		public void GoAndStopUseTheChosenBoard()
		{
			Get<ComboBox>("DeviceCombo").SelectedIndex = 1;
			Get<Button>("GoButton").PerformClick();
			// Register 0x40 of board 1 reads 0x10 while running and board 0 stays 0, so only the
			// chosen board was started.
			Assert.Equal(0x10u, In32(1, 0x40));
			Assert.Equal(0u, In32(0, 0x40));
			Get<Button>("StopButton").PerformClick();
			Assert.Equal(0u, In32(1, 0x40));
			Assert.Equal(0xFCEEu, In32(1, 0x38));
		}

		[Fact]
		public void DifferentialCapsChannelsAtFourAndUntickingTurnsFourIntoEight()
		{
			CheckBox check = Get<CheckBox>("DifferentialCheck");
			TextBox channels = Get<TextBox>("ChEdit");
			// OnClick toggles the check as a user click would and runs the form's handler.
			Call(check, "OnClick", EventArgs.Empty);
			Assert.Equal("4", channels.Text);
			Call(check, "OnClick", EventArgs.Empty);
			Assert.Equal("8", channels.Text);
			channels.Text = "3";
			Call(check, "OnClick", EventArgs.Empty);
			Call(check, "OnClick", EventArgs.Empty);
			// Ticking caps 8 at 4, but unticking restores 8 only from 4, so a count of 3 stays 3.
			Assert.Equal("3", channels.Text);
		}

		[Fact]
		public void GoRejectsAChannelCountOutsideOneToEightBeforeTheBoard()
		{
			Get<TextBox>("ChEdit").Text = "9";
			Get<Button>("GoButton").PerformClick();
			Assert.Equal("Invalid channel count: 9\r\n", Memo);
			Assert.True(Get<Button>("GoButton").Enabled);
			// Text that is no number is reported the same way, and Go can be clicked again.
			Get<TextBox>("ChEdit").Text = "x";
			Get<Button>("GoButton").PerformClick();
			// No DMADataSize line means the bad count was caught before any board setup was
			// logged.
			Assert.DoesNotContain("DMADataSize", Memo);
			Assert.True(Get<Button>("GoButton").Enabled);
		}

		[Fact]
		public void GoAndStopLogAllChannelsInVolts()
		{
			Get<TextBox>("ChEdit").Text = "3";
			string file = Run();
			// F00 is hex for 3840 bytes, the buffer size the raw test checks the file length
			// against.
			Assert.Contains("DMADataSize = F00\r\nStart/Stop = 3ACEE/0ACEE\r\n", Memo);
			Assert.Contains("Worker thread exiting with 995.", Memo);
			Assert.Matches(@"^\d{8}_\d{6} 100000 Hz @ 1 All\.csv$", file);
			string[] rows = Rows(file);
			Assert.Equal(AllHeader, rows[0]);
			// 300 ms at 100000 Hz gives far more than 320 rows; the bound only shows sampling ran.
			Assert.True(rows.Length > 320);
			// Each row is its index and the three input volts, with the five unsampled channels
			// left empty.
			Assert.Equal(Enumerable.Range(0, rows.Length - 1).Select(i => i + ",1.500,-2.000,0.250,,,,,"), rows.Skip(1));
			Assert.True(Get<Button>("GoButton").Enabled && !Get<Button>("StopButton").Enabled);
		}

		[Fact]
		public void BacklogShowsInTheLabelAndStopsTheRunAt256()
		{
			Get<Button>("GoButton").PerformClick();
			Depth(3);
			Assert.Equal("Backed Up 3", Get<Label>("DepthLabel").Text);
			// A depth of 256 halts the run as Stop would, re-enabling Go and clearing the label
			// after the worker exits.
			Depth(256);
			Assert.Contains("Logging too backed up, risk of memory overflow. Halting.\r\n" +
				"May need to use a smaller log format(raw is smallest), or log to a faster drive.\r\n", Memo);
			Assert.True(Get<Button>("GoButton").Enabled && !Get<Button>("StopButton").Enabled);
			Pump(100);
			Assert.Contains("Worker thread exiting with 995.", Memo);
			Assert.Equal("", Get<Label>("DepthLabel").Text);
		}

		[Fact]
		public void StopReportsDmaThatWillNotStop()
		{
			Get<Button>("GoButton").PerformClick();
			Pump(50);
			// Sends this command to the board directly while it runs, so the later Stop cannot
			// stop DMA and logs error 1229 instead.
			Assert.Equal(0u, Call(form, "DoDMAPiongControl", "\u0010"));
			Get<Button>("StopButton").PerformClick();
			Assert.Contains("Error 1229 stopping.", Memo);
			Assert.True(Get<Button>("GoButton").Enabled);
		}

		[Fact]
		public void DifferentialRunSetsItsCommandAndFileName()
		{
			Call(Get<CheckBox>("DifferentialCheck"), "OnClick", EventArgs.Empty);
			string file = Run();
			Assert.Contains("Start/Stop = 3E4EE/0E4EE", Memo);
			Assert.EndsWith(" 100000 Hz @ 1D All.csv", file);
			// Differential sampling adds a fourth column, reading 0.000 here since no fourth input
			// volt is set.
			Assert.Equal("0,1.500,-2.000,0.250,0.000,,,,", Rows(file)[1]);
		}

		[Fact]
		public void RangeSetsTheBoardsRangeAndTheVoltsScale()
		{
			Environment.SetEnvironmentVariable("AIOAIO_INPUT_VOLTS", "6,-9");
			Get<TextBox>("ChEdit").Text = "2";
			Choose("rbRange12");
			string file = Run();
			Assert.EndsWith(" @ 0 All.csv", file);
			// At the 12 V range the inputs come back unchanged as 6.000 and -9.000.
			Assert.Equal("0,6.000,-9.000,,,,,,", Rows(file)[1]);
			// The reserved radio keeps the board at 12 V, and its scale is 5 V.
			Choose("rbRangeReserved");
			file = Run();
			Assert.EndsWith(" @ 6 All.csv", file);
			// Counts stay those of the 12 V range but are scaled by 5 V: 6 × 5/12 = 2.5 and -9 ×
			// 5/12 = -3.75.
			Assert.Equal("0,2.500,-3.750,,,,,,", Rows(file)[1]);
		}

		[Theory]
		[InlineData("rbLogNone", null, null)]
		[InlineData("rbLogRaw", " Raw.bin", "66-26-01-00-CD-CC-11-00-66-06-21-00")]
		[InlineData("rbLogSingle", " Single.csv", "\"Ch OK\",\"Raw\",\"Channel\",\"Gain\",\"Top Byte\",\"Counts\"|0,\"00012666\",0,1,\"00\",9830")]
		[InlineData("rbLogClear", " ClearAll.txt", "Sample#\t0000 1111 2222 3333 4444 5555 6666 7777|0\tCh=0 raw=9830 0x2666")]
		public void EachLogFormatWritesItsFile(string radio, string kind, string head)
		{
			Get<TextBox>("ChEdit").Text = "3";
			Choose(radio);
			Get<Button>("GoButton").PerformClick();
			Pump(300);
			Get<Button>("StopButton").PerformClick();
			string[] files = Directory.GetFiles(dir);
			// The None format writes no file at all.
			Assert.Equal(kind == null ? 0 : 1, files.Length);
			if (kind == null)
				return;
			Assert.EndsWith(" 100000 Hz @ 1" + kind, files[0]);
			byte[] bytes = File.ReadAllBytes(files[0]);
			if (kind == " Raw.bin")
			{
				// Raw files hold whole buffers only, 3840 bytes each.
				Assert.Equal(0, bytes.Length % 3840);
				// The first three little-endian words, e.g. 66-26-01-00 is 0x00012666, that is
				// Word(0, 9830).
				Assert.Equal(head, BitConverter.ToString(bytes, 0, 12));
			}
			else
				Assert.Equal(head, string.Join("|", File.ReadAllLines(files[0]).Take(2)));
		}

		// A logger of that format, with its file open (None opens none).
		private object Logger(int format)
		{
			FieldInfo logFormat = typeof(MainForm).GetField("LogFormat", AnyMember);
			// LogFormat is a private enum, set from its integer so the test needs no access to the
			// type.
			logFormat.SetValue(form, Enum.ToObject(logFormat.FieldType, format));
			object logger = Activator.CreateInstance(typeof(MainForm).GetNestedType("TLogThread", BindingFlags.NonPublic), true);
			// "t" is passed as the name part; the file appears in the test folder.
			Call(logger, "OpenFN", "t");
			return logger;
		}

		// Writes each buffer of words through a logger of that format, and answers the file.
		private byte[] Log(int format, string writer, params int[][] buffers)
		{
			object logger = Logger(format);
			foreach (int[] words in buffers)
			{
				IntPtr p = Marshal.AllocHGlobal(words.Length * 4);
				Marshal.Copy(words, 0, p, words.Length);
				Call(logger, writer, p, (uint)words.Length * 4);
				// Memory is freed after each writer call, so a writer must be done with the
				// pointer when it returns.
				Marshal.FreeHGlobal(p);
			}
			((IDisposable)logger.GetType().GetField("LogFil", AnyMember).GetValue(logger)).Dispose();
			string file = Directory.GetFiles(dir).Single();
			byte[] bytes = File.ReadAllBytes(file);
			// Deleting keeps the folder empty so the next Log call's Single finds only its own
			// file.
			File.Delete(file);
			return bytes;
		}

		private string[] LogRows(int format, string writer, params int[][] buffers)
		{
			// Splits on both CR and LF without empty entries and drops the header line.
			return System.Text.Encoding.ASCII.GetString(Log(format, writer, buffers)).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
		}

		private static int Word(int channel, int counts)
		{
			// Channel in bits 20 and up, 1 in bit 16, counts in the low 16 bits: Word(1, -13107) =
			// 0x100000 | 0x10000 | 0xCCCD = 0x0011CCCD.
			return channel << 20 | 1 << 16 | counts & 0xFFFF;
		}

		[Fact]
		public void SyncWordInEachFormat()
		{
			// A word with its top bit set is shown as INVALID in the all-channels CSV and as SYNC
			// / Overflow? in the clear text.
			int[] words = { Word(0, 9830), unchecked((int)0x80000005), Word(1, -13107) };
			// Raw format writes the words unchanged, in little-endian order.
			Assert.Equal(words.SelectMany(BitConverter.GetBytes), Log(1, "WriteBinary", words));
			Assert.Equal(new[] { "0,\"00012666\",0,1,\"00\",9830", "0,\"80000005\",-1", "0,\"0011CCCD\",1,1,\"00\",-13107" },
				LogRows(2, "WriteSingleSamples", words));
			Assert.Equal(new[] { "0,1.500,,,,,,,", "1,INVALID,5", "2,,-2.000,,,,,," },
				LogRows(3, "WriteAllChannels", words));
			Assert.Equal(new[] { "0\tCh=0 raw=9830 0x2666", "1\tSYNC / Overflow?", "2\tCh=1 raw=-13107 0xCCCD" },
				LogRows(4, "WriteClearAll", words));
		}

		[Fact]
		public void StopWritesEveryBufferStillQueuedForTheLogger()
		{
			// 8 bytes per buffer means two words per queued buffer.
			typeof(MainForm).GetField("DMADataSize", AnyMember).SetValue(form, 8u);
			object logger = Logger(4);
			// Four buffers wait in the queue when the logger is started and at once stopped.
			for (int i = 0; i < 4; i++)
			{
				IntPtr p = Marshal.AllocHGlobal(8);
				Marshal.Copy(new[] { Word(0, i), Word(1, i) }, 0, p, 2);
				Call(logger, "PutItem", p);
			}
			Call(logger, "Start");
			Call(logger, "Terminate");
			// Four buffers of two words give eight rows plus the header line, so none was dropped
			// at Terminate.
			Assert.Equal(9, File.ReadAllLines(Directory.GetFiles(dir).Single()).Length);
		}

		[Fact]
		public void SingleSampleChecksTheChannelTwoBackAcrossBuffers()
		{
			string[] rows = LogRows(2, "WriteSingleSamples",
				new[] { Word(7, 0), Word(3, 0) }, new[] { Word(0, 0), Word(0, 0) });
			// Only the first word of the second buffer is flagged, so the check carries state from
			// one call into the next.
			Assert.Equal(new[] { "0", "0", "1", "0" }, rows.Select(r => r.Split(',')[0]));
		}

		[Fact]
		public void AllChannelsClosesARowOnARepeatedChannelAndAtTheBuffersEnd()
		{
			string[] rows = LogRows(3, "WriteAllChannels",
				new[] { Word(0, 9830), Word(1, -13107), Word(0, 9830) }, new[] { Word(1, -13107), Word(2, 1638) });
			// Row 0 closes when channel 0 repeats, row 1 at the end of the first buffer, and the
			// second buffer opens row 2.
			Assert.Equal(new[] { "0,1.500,-2.000,,,,,,", "1,1.500,,,,,,,", "2,,-2.000,0.250,,,,," }, rows);
		}

		[Theory]
		[InlineData("rbRange12", 6.0)]
		[InlineData("rbRange5", 2.5)]
		[InlineData("rbRange2_5", 1.25)]
		[InlineData("rbRange1_25", .625)]
		[InlineData("rbRange0_625", .3125)]
		[InlineData("rbRange0_3125", .15625)]
		[InlineData("rbRangeReserved", 2.5)]
		[InlineData("rbRange10", 5.0)]
		public void AllChannelsScalesCountsByTheRange(string radio, double volts)
		{
			Choose(radio);
			object logger = Logger(0);
			// 16384 counts is half of 32768, so each expected volts value is half that range's
			// full scale, with the reserved radio using 5 V.
			Assert.Equal(volts, (double)Call(logger, "CountsToVolts", (short)16384, form));
		}
	}
}
