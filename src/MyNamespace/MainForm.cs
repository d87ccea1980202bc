/*
 * Drives a data-acquisition board through the AIOAIO library and logs its samples to a file. Go
 * resets and configures the board, starts a data thread, then enables the interrupt and starts
 * conversion. The data thread keeps up to four overlapped DMA reads in flight and passes each
 * filled buffer to a logging thread through a queue guarded by a Win32 mutex and counted by a
 * semaphore. The logging thread writes each buffer in the selected format and frees it. Both
 * threads report to the form only through posted AM_MESSAGE and AM_DEPTH messages, and Stop waits
 * on the data thread's bDone while pumping those messages.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using AIOAIONet;
namespace MyNamespace
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		#region "Windows Imports"
		//
		// Functions
		//

		[DllImportAttribute("kernel32.dll", EntryPoint="CreateEvent", SetLastError=true)]
		private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

		[DllImportAttribute("kernel32.dll", EntryPoint="CloseHandle", SetLastError=true)]
		private static extern bool CloseHandle(IntPtr hObject);
		
		/// <summary>
		/// Called with bWait true by the data thread, so it blocks until the oldest issued read
		/// completes; SetLastError lets Marshal.GetLastWin32Error pick up the failure code.
		/// </summary>
		[DllImportAttribute("kernel32.dll", EntryPoint="GetOverlappedResult", SetLastError=true)]
		private static extern bool GetOverlappedResult(IntPtr hFile, ref OVERLAPPED lpOverlapped, ref uint lpNumberOfBytesTransferred, bool bWait);

		[DllImportAttribute("kernel32.dll", EntryPoint="SetThreadPriority", SetLastError=true)]
		private static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

		[DllImportAttribute("kernel32.dll", EntryPoint="GetCurrentThread", SetLastError=true)]
		private static extern IntPtr GetCurrentThread();

		[DllImportAttribute("kernel32.dll", EntryPoint="CreateMutex", SetLastError=true)]
		private static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

		[DllImportAttribute("kernel32.dll", EntryPoint="ReleaseMutex", SetLastError=true)]
		private static extern bool ReleaseMutex(IntPtr hMutex);

		[DllImportAttribute("kernel32.dll", EntryPoint="CreateSemaphore", SetLastError=true)]
		private static extern IntPtr CreateSemaphore(IntPtr lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, string lpName);

		[DllImportAttribute("kernel32.dll", EntryPoint="ReleaseSemaphore", SetLastError=true)]
		private static extern bool ReleaseSemaphore(IntPtr hSemaphore, int lReleaseCount, IntPtr lpPreviousCount);

		[DllImportAttribute("kernel32.dll", EntryPoint="WaitForSingleObject", SetLastError=true)]
		private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

		/// <summary>
		/// The worker threads use this to reach the UI thread without blocking; WndProc on the form
		/// handle receives the messages.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		#endregion

		#region "Windows Const"
		//
		// Const
		//

		private const int WM_USER = 0x400;
		/// <summary>
		/// lParam of AM_DEPTH is a plain queue depth; lParam of AM_MESSAGE is an HGlobal Unicode
		/// string that AMMessage must free.
		/// </summary>
		private const int AM_DEPTH = WM_USER + 0x98;
		private const int AM_MESSAGE = WM_USER + 0x99;

		/// <summary>
		/// 757 and 18 are treated as success after an overlapped read completes; 995 is the exit
		/// code reported when a terminate request ends the data loop.
		/// </summary>
		private const int ERROR_TRANSLATION_COMPLETE = 757;
		private const int ERROR_NO_MORE_FILES = 18;
		private const int ERROR_OPERATION_ABORTED = 995;
		private const int ERROR_IO_PENDING = 997;
		private const int ERROR_SUCCESS = 0;

		private const uint BaseStartStopCmd = 0xFCEE;
		/// <summary>
		/// Register offsets used with PIO_Out32/PIO_In32: AFLevelOffset is written with the
		/// requested DMA size and read back, ADCStartStopOffset takes StartStopCmd, and
		/// IRQEnableOffset gates the interrupt.
		/// </summary>
		private const uint AFLevelOffset = 0x20;
		private const uint ADCStartStopOffset = 0x38;
		private const uint IRQEnableOffset = 0x40;

		/// <summary>
		/// Passed to WaitForSingleObject to wait with no timeout.
		/// </summary>
		private const uint INFINITE = uint.MaxValue;

		private const int THREAD_PRIORITY_TIME_CRITICAL = 15;
		private const int THREAD_PRIORITY_NORMAL = 0;

		#endregion

		#region "Our own private class for data-fetching thread"
		
		/// <summary>
		/// Producer side: owns the board handle and the DMA buffers, and hands filled buffers to a
		/// TLogThread it creates and terminates itself.
		/// </summary>
		private class TDataThread
		{
			#region private variables/properties
			/// <summary>
			/// Set true at the very end of Run on every exit path, after the logging thread has
			/// been terminated; StopButtonClick polls it.
			/// </summary>
			public bool bDone { get; private set; }
			private System.Threading.Thread _thread;
			/// <summary>
			/// Polled once per loop pass, so a request is noticed only after the current issue or
			/// wait step, which may block in GetOverlappedResult.
			/// </summary>
			private bool _terminateRequested = false;
			/// <summary>
			/// Receives AM_MESSAGE and AM_DEPTH; -1 or zero makes PostMessageStr send nothing.
			/// </summary>
			public IntPtr hDataWnd;
			public string FNSuffix;
			private TLogThread LogThreadObj;
            #endregion

            public TDataThread()
			{
				_thread = new System.Threading.Thread(Run);
				_thread.IsBackground = true;
				bDone = false;
			}

			public void Start()
			{
				_thread.Start();
			}

			public void Terminate()
			{
				_terminateRequested = true;
			}

			#region private functions
			/// <summary>
			/// Ownership of the unmanaged copy passes to the receiving window, whose AMMessage
			/// frees it; with no valid window nothing is allocated.
			/// </summary>
			private void PostMessageStr(string msg)
			{
				if (hDataWnd == (IntPtr)(-1) || hDataWnd == IntPtr.Zero)
					return;
				IntPtr pMsg = Marshal.StringToHGlobalUni(msg);
				PostMessage(hDataWnd,AM_MESSAGE,IntPtr.Zero,pMsg);
			}

			private void Run()
			{
				// Settings are captured once from the first open form, so later changes on the
				// form do not affect this run.
				MainForm main = (MainForm)Application.OpenForms[0];

				ulong iBoard = main.iBoard;
				uint size = main.DMADataSize;

				IntPtr hDevice;
				// The handle is needed later by GetOverlappedResult; on failure nothing else has
				// been allocated, so the thread just reports and marks itself done.
				uint error = AIOAIO.PIO_GetDeviceHandle(iBoard, out hDevice);

				if (error != ERROR_SUCCESS)
				{
					PostMessageStr($"Error {error} getting device handle.");
					bDone = true;
					return;
				}

				// A logging thread, to keep waiting for, and logging, data.
				// Each log event  gets data from this thread.
				LogThreadObj = new TLogThread();
				LogThreadObj.hDepthWnd = hDataWnd; // AM_DEPTH messages to indicate how far behind our logging thread is
				// OpenFN must run before Start, because the logging thread's Run checks LogFil
				// once at entry to choose between writing and discarding.
				LogThreadObj.OpenFN(FNSuffix);
				LogThreadObj.Start();

				// ReadQLocked holds entries with a read issued, oldest first; ReadQFree holds
				// finished entries whose pData was already replaced, ready to reissue.
				var ReadQLocked = new List<ReadData>();
				var ReadQFree = new List<ReadData>();

				// Data collection thread needs to not be preempted by others.
				SetThreadPriority(GetCurrentThread(), THREAD_PRIORITY_TIME_CRITICAL);

				ReadData rd = null;
				uint NumRead = 0;

				try
				{
					// Each pass does one step: while fewer than four reads are pending it issues
					// one, otherwise it waits on the oldest. From empty this issues four, then
					// alternates wait-oldest and issue-one, keeping buffers completed in issue
					// order.
					while (true)
					{
						// Always need to be reading from piio. Only locked reads, since by design there's
						// never more than one pending.

						if (ReadQLocked.Count < 4)
						{
							if (ReadQFree.Count > 0)
							{
								// Re-use one we've added a bunch, to avoid memory fragmentation.
								rd = ReadQFree[0];
								ReadQFree.RemoveAt(0);
							}
							else
							{
								// A new entry allocates size bytes, an auto-reset event for its
								// OVERLAPPED, and pins itself.
								rd = new ReadData(size);
							}
							error = AIOAIO.PIO_DMAPiongIn(iBoard, rd.pData, size, ref rd.ovl);
							// Only success or pending counts as issued; on any other error rd is
							// still held outside both lists, so the finally block disposes it.
							if (error != ERROR_SUCCESS && error != ERROR_IO_PENDING)
							{
								break; // while (true)
							}
							ReadQLocked.Add(rd);
							// Once in ReadQLocked the entry is disposed through that list, so
							// clearing rd prevents a second dispose.
							rd = null; // For cleanup purposes - item can be added as data to logging thread and deleted any time now.
						}
						else
						{
							// Removing the oldest first keeps the buffers handed to the logger in
							// the same order the board filled them.
							rd = ReadQLocked[0];
							ReadQLocked.RemoveAt(0);
							bool result = GetOverlappedResult(hDevice, ref rd.ovl, ref NumRead, true);
							error = result? ERROR_SUCCESS : (uint)Marshal.GetLastWin32Error();
							if (error == ERROR_NO_MORE_FILES || error == ERROR_TRANSLATION_COMPLETE)
								error = ERROR_SUCCESS;
							// On failure the entry has already left ReadQLocked and rd still
							// refers to it, so the finally block frees it exactly once.
							if (error != ERROR_SUCCESS)
							{
								break; // while (true)
							}
							// The logging thread now owns this buffer and frees it after writing,
							// so the entry gets a fresh allocation before being recycled.
							LogThreadObj.PutItem(rd.pData);
							rd.pData = Marshal.AllocHGlobal((int) size); // Parent is freeing them, so we must alloc
							ReadQFree.Add(rd);
							rd = null; // For cleanup purposes - item can be added as data to logging thread and deleted any time now.
						}

						// A terminate request ends the loop with 995, which is what the exit
						// message then reports.
						if (_terminateRequested)
						{
							error = ERROR_OPERATION_ABORTED;
							break;
						}
					}
				}
				finally
				{
					SetThreadPriority(GetCurrentThread(), THREAD_PRIORITY_NORMAL);

					// On exit, free allocated memory
					if (rd != null)
						rd.Dispose();
					// Dispose frees each buffer, closes its event handle and unpins the entry; the
					// lists are then emptied.
					for (int i = ReadQLocked.Count - 1; i >= 0; i--)
						ReadQLocked[i].Dispose();
					ReadQLocked.Clear();
					for (int i = ReadQFree.Count - 1; i >= 0; i--)
						ReadQFree[i].Dispose();
					ReadQFree.Clear();

					// Terminate blocks until the logger is done, so everything below, including
					// bDone, happens after the log file is flushed and closed.
					if (LogThreadObj != null)
					{
						LogThreadObj.Terminate();
						LogThreadObj = null;
					}

					Thread.Sleep(1);
					// A depth of zero clears the backlog label on the form.
					PostMessage(hDataWnd,AM_DEPTH,IntPtr.Zero,(IntPtr)0);
					PostMessageStr("Worker thread exiting with "+error+".");
					bDone = true;
				}
            }
			#endregion
		}

		#region private class TLogThread
		/// <summary>
		/// Consumer side: a FIFO of unmanaged buffers, with the mutex guarding Items and the
		/// semaphore counting entries so the thread sleeps while the queue is empty.
		/// </summary>
		class TLogThread
		{
			#region private variables/properties
			private System.Threading.Thread _thread;
			private bool _terminateRequested = false;
			public IntPtr hDepthWnd;

			//
			// Item vars
			//
			private IntPtr hItemMutex;
			private IntPtr hItemSem;
			private List<IntPtr> Items;

			//
			// Previous channels - for skipped channel detection
			//
			private int iChBack1 = -2;
			/// <summary>
			/// Channel numbers of the last two non-sync samples; -2 means none seen yet, which
			/// disables skip detection.
			/// </summary>
			private int iChBack2 = -2;

			//
			// Output vars
			//
			private FileStream LogFil;
			/// <summary>
			/// Row or sample counter for the text formats; it continues across buffers for the
			/// whole run.
			/// </summary>
			private int iSample = 0;
			#endregion

			public TLogThread()
            {
				_thread = new System.Threading.Thread(Run);
				_thread.IsBackground = true;

				hItemMutex = CreateMutex(IntPtr.Zero,false,null);
				// Starts at zero so GetItem blocks until the first PutItem; each PutItem adds one
				// count and each GetItem takes one.
				hItemSem = CreateSemaphore(IntPtr.Zero,0,0x0FFFFFFF,null);
				Items = new List<IntPtr>();
			}

			#region helper functions for Thread property
			public void Start()
			{
				_thread.Start();
			}
			/// <summary>
			/// The flag alone cannot wake a GetItem blocked on an empty queue, so one extra
			/// semaphore count is released; GetItem then finds no item and returns zero, ending
			/// Run.
			/// </summary>
			public void Terminate()
			{
				_terminateRequested = true;
				ReleaseSemaphore(hItemSem,1,IntPtr.Zero);
				// This blocks the calling data thread until the logger has written every queued buffer
				// and flushed the file, so that thread's exit waits on disk writes.
				_thread.Join();
				// The mutex is taken without waiting, then buffers still queued are freed, for
				// example those left when the no-file loop stops on the terminate flag.
				WaitForSingleObject(hItemMutex,0);
				foreach (IntPtr pItem in Items)
					Marshal.FreeHGlobal(pItem);
				Items.Clear();
				CloseHandle(hItemMutex);
				CloseHandle(hItemSem);
				// Closed only after Join, so no write can follow it.
				if (LogFil != null)
                {
					LogFil.Dispose();
                }

			}
			#endregion

			#region private functions

			/// <summary>
			/// The name is the current time as yyyyMMdd_HHmmss, a space, the suffix and a format
			/// tag; suffix "100000 Hz @ 1" in all-channels mode ends in "100000 Hz @ 1 All.csv".
			/// lfNone leaves LogFil null, so Run discards data.
			/// </summary>
			public void OpenFN(string suffix)
            {
				MainForm main = (MainForm)Application.OpenForms[0];

				string fn = DateTime.Now.ToString("yyyyMMdd_HHmmss ") + suffix;
				switch (main.LogFormat)
                {
                    case LogFormatType.lfNone:
						LogFil = null;
						return;
                    case LogFormatType.lfBinary:
						fn += " Raw.bin";
						break;
                    case LogFormatType.lfSingleSample:
						fn += " Single.csv";
						break;
                    case LogFormatType.lfAllChannels:
						fn += " All.csv";
						break;
                    case LogFormatType.lfClearAll:
						fn += " ClearAll.txt";
						break;
                }
				// FileMode.Create replaces a file of the same name; FileShare.Read lets other
				// programs read the log while it grows.
				LogFil = new FileStream(fn,FileMode.Create,FileAccess.Write,FileShare.Read);
				
				//
				// Write CSV/text header lines
				//
				if (main.LogFormat == LogFormatType.lfSingleSample)
				{
					byte[] buf = System.Text.Encoding.ASCII.GetBytes("\"Ch OK\",\"Raw\",\"Channel\",\"Gain\",\"Top Byte\",\"Counts\"\r\n");
					LogFil.Write(buf,0,buf.Length);
				}
				else if (main.LogFormat == LogFormatType.lfAllChannels)
				{
					byte[] buf = System.Text.Encoding.ASCII.GetBytes("\"Row#\",\"Ch0\",\"Ch1\",\"Ch2\",\"Ch3\",\"Ch4\",\"Ch5\",\"Ch6\",\"Ch7\"\r\n");
					LogFil.Write(buf,0,buf.Length);
				}
				else if (main.LogFormat == LogFormatType.lfClearAll)
				{
					byte[] buf = System.Text.Encoding.ASCII.GetBytes("Sample#\t0000 1111 2222 3333 4444 5555 6666 7777\r\n");
					LogFil.Write(buf,0,buf.Length);
				}
			}

			/// <summary>
			/// Depth is read under the mutex but posted after releasing it, and the semaphore is
			/// released last, so a woken GetItem always finds the item in the list.
			/// </summary>
			public void PutItem(IntPtr newItem)
            {
				WaitForSingleObject(hItemMutex,INFINITE);
				Items.Add(newItem);
				int depth = Items.Count;
				ReleaseMutex(hItemMutex);
				PostMessage(hDepthWnd,AM_DEPTH,IntPtr.Zero,(IntPtr)depth);
				ReleaseSemaphore(hItemSem,1,IntPtr.Zero);
            }

			/// <summary>
			/// A wait result other than zero (the signaled result) returns no item; the Count check
			/// covers the extra count Terminate releases with an empty queue.
			/// </summary>
			private IntPtr GetItem()
			{
				if (WaitForSingleObject(hItemSem, INFINITE) != 0)
					return IntPtr.Zero;
				WaitForSingleObject(hItemMutex, INFINITE);
				IntPtr pItem = IntPtr.Zero;
				if (Items.Count > 0)
				{
					pItem = Items[0];
					Items.RemoveAt(0);
					int depth = Items.Count;
					PostMessage(hDepthWnd, AM_DEPTH, IntPtr.Zero, (IntPtr)depth);
				}
				ReleaseMutex(hItemMutex);
				return pItem;
			}

			private void Run()
			{
				MainForm main = (MainForm)Application.OpenForms[0];

				// With no file, buffers are only dequeued and freed; the loop stops on the
				// terminate flag, and Terminate frees anything left.
				if (LogFil == null)
                {
					while (!_terminateRequested)
					{
						IntPtr pItem = GetItem();
						if (pItem == IntPtr.Zero)
						{
							break; /* break out of while(!terminateRequested) */
						}
						Marshal.FreeHGlobal(pItem);
					}
					return;
                }
				
				// After Terminate, the buffers still queued are written before the loop ends.
				while (!_terminateRequested || Items.Count > 0)
				{
					IntPtr pItem = GetItem();
					if (pItem == IntPtr.Zero)
					{
						break; /* break out of while(!terminateRequested) */
					}

					// The buffer is freed even if a writer throws, so each dequeued buffer is
					// released exactly once.
					try
					{
						//
						// Log the item (remove this logging to see peak speed)
						//
						switch (main.LogFormat)
                        {
                            case LogFormatType.lfBinary:
								WriteBinary(pItem,main.DMADataSize);
								break;
                            case LogFormatType.lfSingleSample:
								WriteSingleSamples(pItem,main.DMADataSize);
								break;
                            case LogFormatType.lfAllChannels:
								WriteAllChannels(pItem,main.DMADataSize);
								break;
                            case LogFormatType.lfClearAll:
								WriteClearAll(pItem,main.DMADataSize);
								break;
                        }
					}
					finally
					{
						Marshal.FreeHGlobal(pItem);
					}
				}

				//
				// If log file in use, flush it
				//
				LogFil?.Flush();
			}

			/// <summary>
			/// Copies the whole DMA buffer unchanged, so the file holds the raw 32-bit words in
			/// board order.
			/// </summary>
			private void WriteBinary(IntPtr pItem, uint size)
            {
				//
				// Simple raw write to file
				//
				byte[] arr = new byte[size];
				Marshal.Copy(pItem,arr,0,(int)size);
				LogFil.Write(arr,0,arr.Length);
			}

			/// <summary>
			/// Each 32-bit word with bit 31 set is a sync marker; otherwise bits 20-22 are the
			/// channel, 16-19 the gain, 24-31 the top byte and the low 16 bits a signed count.
			/// 0x00351234 gives channel 3, gain 5, top byte 00, count 4660.
			/// </summary>
			private void WriteSingleSamples(IntPtr pItem, uint size)
            {
				//
				// Single-sample mode. Each sample is written. Note that if something like T/C mux bit is high,
				// there will be no data in the uppers at all, so we also do skip-channel detection
				//
				int count = (int)(size / 4); // 32 bits per sample as we're reading samples for each channel
				StringBuilder sb = new StringBuilder();
				IntPtr p = pItem;
				for (int i = 0; i < count; ++i)
				{
					int val = Marshal.ReadInt32(p);
					p = IntPtr.Add(p, sizeof(int));
					// Sync rows do not shift iChBack1/iChBack2, so skip detection spans them.
					if ((val & int.MinValue) != 0)
					{
						// Sync signal from board; note it, and don't update iChBack's
						sb.AppendLine(String.Format("0,\"{0:X8}\",-1",val));
					}
					else
					{
						int iCurChan = (val >> 20) & 7;
						int iGain = (val >> 16) & 0xF;
						short sVal = (short)(val & 0x0000FFFF);
						int iTopByte = (val >> 24) & 0xFF;
						//
						// Skipped channel detection
						//
						int iDelta = 0;
						if (iChBack2 < 0)
							iDelta = 0; //no 2718, no delta, just first sample
						else
						{
							// The channel is compared with the one two samples back, modulo 8:
							// channel 3 after 2 gives 1, channel 0 after 7 also gives 1; any other
							// difference is written as 0.
							iDelta = (iCurChan - iChBack2) & 7;
							if (iDelta != 1)
								iDelta = 0;
						}
						//
						// Add to our output
						//
						sb.AppendLine(String.Format("{0},\"{1:X8}\",{2},{3},\"{4:X2}\",{5}",
							iDelta, val, iCurChan, iGain, iTopByte, sVal));

						iChBack2 = iChBack1;
						iChBack1 = iCurChan;
					}
				}
				byte[] buf = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
				LogFil.Write(buf,0,buf.Length);
            }

			/// <summary>
			/// LogCh holds one pending value per channel, with int.MaxValue as the empty marker
			/// because no short can equal it. For channels 0,1,2,0 the second 0 flushes a row with
			/// values in Ch0-Ch2 and empty Ch3-Ch7, then starts the next row.
			/// </summary>
			private void WriteAllChannels(IntPtr pItem, uint size)
			{
				//
				// All-channels mode: collects one value per channel into a row until a channel repeats
				//
				int count = (int)(size / 4); // 32 bits per sample as we're reading samples for each channel

				int[] LogCh = new int[8];
				for (int i = 0; i < 8; i++)
					LogCh[i] = int.MaxValue;
				StringBuilder sb = new StringBuilder();
				
				MainForm main = (MainForm)Application.OpenForms[0];
				IntPtr p = pItem;
				for (int i = 0; i < count; ++i)
				{
					int val = Marshal.ReadInt32(p);
					p = IntPtr.Add(p, sizeof(int));
					if ((val & int.MinValue) != 0)
					{
						//
						// Sync signal from board; flush pending row, note it
						//
						if (hasCh())
                        {
							doCSV();
                        }
						// A sync word first flushes any pending row, then writes its own row with
						// the low 31 bits in hex.
						sb.AppendLine(String.Format("{0},INVALID,{1:X}",iSample,val & int.MaxValue));
						iSample += 1;
					}
					else
					{
						int iCurChan = (val >> 20) & 7;
						if (LogCh[iCurChan] != int.MaxValue)
							doCSV();
						//
						// Add to our output
						//
						short sVal = (short)(val & 0x0000FFFF);
						LogCh[iCurChan] = sVal;
					}
				}
				// A pending row is flushed at the end of each buffer, so rows never span two DMA
				// buffers.
				if (hasCh())
					doCSV();
				byte[] buf = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
				LogFil.Write(buf,0,buf.Length);
				bool hasCh()
                {
					for (int i=0;i<8;i++)
						if (LogCh[i] != int.MaxValue)
							return true;
					return false;
                }
				void doCSV()
				{
					// Each row starts with iSample, converts every filled channel to volts with
					// three decimals, leaves empty channels blank and resets them.
					sb.Append(iSample);
					for (int i=0;i<8;i++)
					{
						if (LogCh[i] == int.MaxValue)
							sb.Append(",");
						else
                        {
							double volts = CountsToVolts((short)LogCh[i],main);
							sb.Append(String.Format(",{0:F3}",volts));
						}
						LogCh[i] = int.MaxValue;
					}
					sb.AppendLine();
					++iSample;
				}
			}

			/// <summary>
			/// Writes one line per word, each numbered by iSample; 0x00351234 becomes "Ch=3
			/// raw=4660 0x1234" and a word with bit 31 set becomes the SYNC line.
			/// </summary>
			private void WriteClearAll(IntPtr pItem,uint size)
            {
				StringBuilder sb = new StringBuilder();
				IntPtr p = pItem;
				int count = (int)(size / 4); // 32 bits per sample as we're reading samples for each channel
				for (int i = 0; i < count; ++i)
				{
					int val = Marshal.ReadInt32(p);
					p = IntPtr.Add(p, sizeof(int));
					sb.Append($"{iSample}\t");
					if ((val & int.MinValue) != 0)
					{
						sb.AppendLine("SYNC / Overflow?");
					}
					else
					{
						int iCurChan = (val >> 20) & 7;
						short sVal = (short)(val & 0x0000FFFF);
						sb.AppendLine(String.Format("Ch={0} raw={1} 0x{2:X4}", iCurChan, sVal, val & 0x0000FFFF));
					}
					iSample += 1;
					iChBack2 = iChBack1;
					// Sync words reset iChBack1 to -2, unlike WriteSingleSamples, which leaves the
					// history untouched on sync.
					iChBack1 = ((val & int.MinValue) != 0) ? -2 : (val >> 20) & 7;
				}
				byte[] buf = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
				LogFil.Write(buf,0,buf.Length);					
            }

			/// <summary>
			/// Counts are scaled by 1/32768 times the full scale of the range radio read from the
			/// form at conversion time; -16384 at index 1 gives -0.5 * 5 = -2.5 V. Index 6 and
			/// unknown indexes use the default of 5.
			/// </summary>
			private double CountsToVolts(short counts, MainForm main)
            {
				int irad = main.RangeRadiosSelectedIndex();
				double dbl_os = counts / 32768.0;
				switch (irad)
				{
					case 0:
						return dbl_os * 12.0;
					case 1:
						return dbl_os * 5.0;
					case 2:
						return dbl_os * 2.5;
					case 3:
						return dbl_os * 1.25;
					case 4:
						return dbl_os * .625;
					case 5:
						return dbl_os * .3125;
					case 7:
						return dbl_os * 10.0;
					default:
						return dbl_os * 5;
				}

			}


			#endregion
		}
		#endregion

		#region private class ReadData
		// Pinned for its whole life, so the OVERLAPPED that the driver keeps during a read
		// does not move.
		[StructLayout(LayoutKind.Sequential)]
		private class ReadData
        {
			/// <summary>
			/// pData is the unmanaged DMA target; ovl is passed by reference to the driver and to
			/// GetOverlappedResult, and its event is created per entry.
			/// </summary>
			public IntPtr pData;
			public OVERLAPPED ovl;
			private GCHandle hPin;
			public ReadData(uint size)
			{
				pData = Marshal.AllocHGlobal((int)size);
				ovl = new OVERLAPPED();
				ovl.hEvent = CreateEvent(IntPtr.Zero, false, false, null);
				// The pin is held until Dispose, so this object keeps a fixed address for as long
				// as the driver may use its OVERLAPPED.
				hPin = GCHandle.Alloc(this, GCHandleType.Pinned);
			}
			/// <summary>
			/// Each resource is released only if still held and its field is then cleared, so a
			/// second call does nothing.
			/// </summary>
			public void Dispose()
			{
				if (hPin.IsAllocated)
					hPin.Free();
				if (pData != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pData);
					pData = IntPtr.Zero;
				}
				if (ovl.hEvent != IntPtr.Zero)
				{
					CloseHandle(ovl.hEvent);
					ovl.hEvent = IntPtr.Zero;
				}
			}
		}
		#endregion

		#endregion

		/// <summary>
		/// The numeric values match what LogFormatRadiosSelectedIndex returns, which GoButtonClick
		/// casts straight into this enum.
		/// </summary>
		internal enum LogFormatType
        {
			lfNone = 0,
			lfBinary,
			lfSingleSample,
			lfAllChannels,
			lfClearAll
        }

		#region component designer vars

		private System.Windows.Forms.Panel ControlPanel;
		private System.Windows.Forms.Label DepthLabel;
		private System.Windows.Forms.GroupBox GroupBox1;
		private System.Windows.Forms.ComboBox DeviceCombo;
		private System.Windows.Forms.GroupBox RangeRadios;
		private System.Windows.Forms.RadioButton rbRange12;
		private System.Windows.Forms.RadioButton rbRange5;
		private System.Windows.Forms.RadioButton rbRange2_5;
		private System.Windows.Forms.RadioButton rbRange1_25;
		private System.Windows.Forms.RadioButton rbRange0_625;
		private System.Windows.Forms.RadioButton rbRange0_3125;
		private System.Windows.Forms.RadioButton rbRangeReserved;
		private System.Windows.Forms.RadioButton rbRange10;
		private System.Windows.Forms.Panel Panel3;
		private System.Windows.Forms.Label Label3;
		private System.Windows.Forms.Label Label1;
		private System.Windows.Forms.CheckBox DifferentialCheck;
		private System.Windows.Forms.TextBox ChEdit;
		private System.Windows.Forms.TextBox HzEdit;
		private System.Windows.Forms.GroupBox LogFormatRadios;
		private System.Windows.Forms.RadioButton rbLogNone;
		private System.Windows.Forms.RadioButton rbLogRaw;
		private System.Windows.Forms.RadioButton rbLogSingle;
		private System.Windows.Forms.RadioButton rbLogAll;
		private System.Windows.Forms.RadioButton rbLogClear;
		private System.Windows.Forms.Panel Panel2;
		private System.Windows.Forms.Button GoButton;
		private System.Windows.Forms.Button StopButton;
		private System.Windows.Forms.TextBox LogMemo;
		#endregion

		// Run length in stopwatch ticks
		private double RunLength;
		// Channel count is known
		private int RunsKnown;

		/// <summary>
		/// The DeviceCombo index is used as the board index, which works because MainForm_Load adds
		/// boards in index order from 0.
		/// </summary>
		private ulong iBoard;
		/// <summary>
		/// Bytes per DMA read, set in GoButtonClick from the register read-back; the data thread
		/// reads it once at start and the logger on each buffer.
		/// </summary>
		private uint DMADataSize;
		/// <summary>
		/// The bare value is the stop command; GoButtonClick ORs in 0x30000 to start conversion.
		/// </summary>
		private uint StartStopCmd;
		/// <summary>
		/// Read by the logging thread on each buffer, so it is changed only by GoButtonClick before
		/// a new run starts.
		/// </summary>
		internal LogFormatType LogFormat = LogFormatType.lfAllChannels;

		//
		//	Performance counter
		//
		private Stopwatch perfStopwatch;

		//
		// Data thread
		//
		private TDataThread DataThread;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// The designer creates the radio buttons disabled, so enabling them here is what makes
			// the settings editable at startup.
			EnableGo(true);
		}

		//
		// Window proc - handle custom messages
		//

		protected override void WndProc(ref Message m)
		{
			// Both custom messages are still passed to base.WndProc after being handled.
			if (m.Msg == AM_MESSAGE)
			{
				AMMessage(ref m);
			}
			else if (m.Msg == AM_DEPTH)
			{
				AMDepth(ref m);
			}
			base.WndProc (ref m);
		}

		//
		// Event handlers for custom messages
		//
		private void AMMessage(ref Message msg)
		{
			// Every AM_MESSAGE pointer is freed here exactly once; dropping a message would leak
			// the string allocated by PostMessageStr.
			IntPtr pMsg = msg.LParam;
			if (pMsg != IntPtr.Zero)
			{
				string MsgStr = Marshal.PtrToStringUni(pMsg);
				if (MsgStr != null)
				{
					LogMemo.AppendText(MsgStr + Environment.NewLine);
				}
				Marshal.FreeHGlobal(pMsg);
			}
			else
			{
				LogMemo.AppendText("Received null message pointer\n");
			}
		}

		private void AMDepth(ref Message msg)
		{
			int iDepth = (int)msg.LParam;
			if (0 == iDepth)
				DepthLabel.Text = string.Empty;
			else
				DepthLabel.Text = "Backed Up " + iDepth;
			// At a backlog of 256 buffers the run is stopped through the Stop button; checking
			// Enabled means this fires only once per run, since Stop disables itself first.
			if (iDepth >= 256 && StopButton.Enabled)
            {
				LogMemo.AppendText("Logging too backed up, risk of memory overflow. Halting.\r\n");
				LogMemo.AppendText("May need to use a smaller log format(raw is smallest), or log to a faster drive.\r\n");
				StopButton.PerformClick();
			}
		}

		//
		// Misc events
		//

		private void MainForm_Load(object sender, EventArgs e)
		{
			perfStopwatch = new Stopwatch();
			perfStopwatch.Start();

			DeviceCombo.Items.Clear();
			
			// The loop is inclusive, so a highest index of 2 lists boards 0, 1 and 2, each shown
			// as "[n] name" or with the BRD_GetName error.
			long iMaxDev = (long)AIOAIO.BRD_GetHighestBoardIndex();
			for (long iCur=0; iCur<=iMaxDev; iCur++)
			{
				string str;
				uint error = AIOAIO.BRD_GetName((ulong)iCur,out str);
				if (error != ERROR_SUCCESS)
				{
					str = "<Error " + error + " from BRD_GetName>";
				}
				DeviceCombo.Items.Add(String.Format("[{0}] {1}", iCur,str));
			}
			if (DeviceCombo.Items.Count > 0)
				DeviceCombo.SelectedIndex = 0;
		}

		private void GoButtonClick(object sender, EventArgs e)
		{
			EnableGo(false);

			// Only real clicks reset the run counters; internal calls pass a null sender.
			if (sender != null)
			{	// Don't do this on diff, speed, or channel-count changed (sender is null then)
				RunLength = 60 * Stopwatch.Frequency;
				RunsKnown = 0;
			}

			iBoard = (ulong)DeviceCombo.SelectedIndex;

			int irad = RangeRadiosSelectedIndex();
			bool idiff = DifferentialCheck.Checked;
			uint iNumCh;
			double dblHz;
			try
			{
				// Channel count must be 1 to 8; a parse error, including a negative value, and a
				// range error both land in the catch below.
				iNumCh = uint.Parse(ChEdit.Text);
				if (iNumCh < 1 || iNumCh > 8)
					throw new Exception("Invalid channel count: " + iNumCh);
				dblHz = Double.Parse(HzEdit.Text);
			}
			catch (Exception ex)
			{
				// The error goes to the log box and Go is enabled again, as on the failed starts below.
				LogMemo.AppendText(ex.Message + "\r\n");
				EnableGo(true);
				return;
			}

			LogFormat = (LogFormatType) LogFormatRadiosSelectedIndex();

			//
			// Ensure PIONG isn't running
			//
			uint cfgerror = DoDMAPiongControl("\u0010");
			// Error 1229 is also accepted here, though not in StopButtonClick.
			if (cfgerror != ERROR_SUCCESS && cfgerror != 1229)
            {
				LogMemo.AppendText($"Error {cfgerror} stopping.\r\n");
				EnableGo(true);
				return;
			}

			//
			// Previous data thread needs to be killed
			//
			if (DataThread != null)
            {
				// Terminate only raises the flag; unlike StopButtonClick, nothing here waits for
				// bDone before the reference is dropped.
				DataThread.Terminate();
				DataThread = null; // It's supposed to be finished, we shouldn't be wrong!
			}

			//
			// Reset board
			//
			AIOAIO.BRD_Reset(iBoard);
			System.Threading.Thread.Sleep(1);

			//
			// Set DMA Buffer Size
			//
			DMADataSize = 3840;
			AIOAIO.PIO_Out32(iBoard,AFLevelOffset,DMADataSize);
			// The register is read back and multiplied by 8 to get bytes; a read-back of 3840
			// gives 30720 bytes, or 7680 samples per buffer.
			DMADataSize = AIOAIO.PIO_In32(iBoard, AFLevelOffset) * 8;
			LogMemo.AppendText("DMADataSize = " + DMADataSize.ToString("X") + "\r\n");
			// Sizes under 2048 bytes stop the start here, before the range, rate or start command
			// are applied.
			if (DMADataSize < 2048)
            {
				LogMemo.AppendText("DMADataSize is too small.\r\n");
				EnableGo(true);
				return;
			}

			// Radio index 6 maps to Range.NoChange, so the board keeps its previous range setting.
			AIOAIO.Range rad = ConvertRangeIndex(irad);
			AIOAIO.ADC_SetRange1(iBoard,AIOAIO.Sequencer.First,AIOAIO.ciAll,rad);
			AIOAIO.ADC_SetRate(iBoard,AIOAIO.Sequencer.First,dblHz);

			// Single-ended sets bit 11 and puts channels-1 at bit 12; differential clears bit 11
			// and uses bit 13. Eight single-ended channels give 0x8CEE | 0x7000 = 0xFCEE; four
			// differential give 0x84EE | 0x6000 = 0xE4EE.
			StartStopCmd = 0x8CEE;
			if (idiff)
			{
				StartStopCmd &= ~0x800u;
				StartStopCmd |= ((iNumCh - 1) << 13);
			}
			else
			{
				StartStopCmd |= 0x800;
				StartStopCmd |= ((iNumCh - 1) << 12);
			}

			cfgerror = DoDMAPiongControl("\u0011");
			// A start failure is only logged; the data thread and acquisition are still started.
			if (cfgerror != ERROR_SUCCESS)
				LogMemo.AppendText($"Error {cfgerror} starting.\r\n");

			//
			// Restart data collection thread
			//
			DataThread = new TDataThread();
			DataThread.hDataWnd = Handle;
			// The suffix becomes part of the log name, e.g. "100000 Hz @ 1D" for differential at
			// range index 1.
			DataThread.FNSuffix = dblHz.ToString() + " Hz @ " + irad;
			if (idiff)
				DataThread.FNSuffix += "D";
			// The data thread is running, issuing reads, before the interrupt is enabled and
			// conversion starts below.
			DataThread.Start();
			System.Threading.Thread.Sleep(1);

			//
			// Enable interrupt and start acquisition
			//
			LogMemo.AppendText("Start/Stop = " + (StartStopCmd | 0x30000).ToString("X5") + "/" + (StartStopCmd & ~0x30000).ToString("X5") + "\r\n");
			AIOAIO.PIO_Out32(iBoard, IRQEnableOffset, 0x10);
			// The start command is StartStopCmd with bits 16-17 set, e.g. 0x3FCEE; StopButtonClick
			// writes 0x0FCEE to stop.
			AIOAIO.PIO_Out32(iBoard, ADCStartStopOffset,StartStopCmd | 0x30000);

			EnableStop(true);
		}

		private void StopButtonClick(object sender, EventArgs e)
		{
			// Shutdown order is interrupt off, ADC stop, DMA stop, then the data thread, each
			// hardware step followed by a poll.
			EnableStop(false);
			// Stop the ADC to stop data collection
			AIOAIO.PIO_Out32(iBoard, IRQEnableOffset, 0);
			AIOAIO.PIO_PollForIRQ(iBoard);
			System.Threading.Thread.Sleep(1);
			AIOAIO.PIO_Out32(iBoard, ADCStartStopOffset,StartStopCmd);
			AIOAIO.PIO_PollForIRQ(iBoard);

			//
			// Ensure PIONG isn't running
			//
			uint cfgerror = DoDMAPiongControl("\u0010");
			// On failure this returns with the data thread still running and Go enabled again; the
			// next Go raises its terminate flag.
			if (cfgerror != ERROR_SUCCESS)
			{
				LogMemo.AppendText($"Error {cfgerror} stopping.\r\n");
				EnableGo(true);
				return;
			}

			//
			// Kill off data collection thread if running
			//
			if (DataThread != null)
			{
				DataThread.Terminate();
				// DoEvents keeps AM_MESSAGE and AM_DEPTH being processed while waiting, and the
				// wait covers the logger draining its queue and flushing the file.
				while (!DataThread.bDone)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(10);
				}
				DataThread = null;
			}

			//
			// Called from diff, speed, or channel-count changed - don't zero these
			//
			if (sender != null)
			{	
				RunLength = 60 * Stopwatch.Frequency;
				RunsKnown = 0;
			}
			EnableGo(true);
		}

		//
		// Assorted helpers
		//

		private void DifferentialCheckClick(object sender, EventArgs e)
        {
			// Differential mode caps the count at 4; leaving it turns exactly 4 back into 8;
			// non-numeric text is left alone.
			uint iNumCh;
			if (!uint.TryParse(ChEdit.Text,out iNumCh))
            {
				return;
            }
			if (DifferentialCheck.Checked)
			{
				if (iNumCh > 4)
					ChEdit.Text = "4";
			}
			else
			{
				if (iNumCh == 4)
					ChEdit.Text = "8";
			}
        }


		#region "Radio button index helpers"
		/// <summary>
		/// Returns the first checked radio in display order, or 1 when none is checked; the logging
		/// thread also calls this through CountsToVolts.
		/// </summary>
		private int RangeRadiosSelectedIndex()
		{
			if (rbRange12.Checked) return 0;
			if (rbRange5.Checked) return 1;
			if (rbRange2_5.Checked) return 2;
			if (rbRange1_25.Checked) return 3;
			if (rbRange0_625.Checked) return 4;
			if (rbRange0_3125.Checked) return 5;
			if (rbRangeReserved.Checked) return 6;
			if (rbRange10.Checked) return 7;
			return 1; // Default
		}

		/// <summary>
		/// With no radio checked the run logs nothing.
		/// </summary>
		private int LogFormatRadiosSelectedIndex()
        {
			if (rbLogNone.Checked) return (int)LogFormatType.lfNone;
			if (rbLogRaw.Checked) return (int)LogFormatType.lfBinary;
			if (rbLogSingle.Checked) return (int)LogFormatType.lfSingleSample;
			if (rbLogAll.Checked) return (int)LogFormatType.lfAllChannels;
			if (rbLogClear.Checked) return (int)LogFormatType.lfClearAll;
			return (int)LogFormatType.lfNone;
		}

		private void SetRangeRadiosEnabled(bool enable)
		{
			rbRange12.Enabled = enable;
			rbRange5.Enabled = enable;
			rbRange2_5.Enabled = enable;
			rbRange1_25.Enabled = enable;
			rbRange0_625.Enabled = enable;
			rbRange0_3125.Enabled = enable;
			rbRangeReserved.Enabled = enable;
			rbRange10.Enabled = enable;
		}

		/// <summary>
		/// Indexes must match RangeRadiosSelectedIndex and the scale table in CountsToVolts; 6 and
		/// any unlisted index give NoChange.
		/// </summary>
		private AIOAIO.Range ConvertRangeIndex(int iRange)
		{
			switch (iRange)
			{
				case 0: return AIOAIO.Range.Bipolar12;
				case 1: return AIOAIO.Range.Bipolar5;
				case 2: return AIOAIO.Range.Bipolar2_5;
				case 3: return AIOAIO.Range.Bipolar1_25;
				case 4: return AIOAIO.Range.Bipolar_625;
				case 5: return AIOAIO.Range.Bipolar_3125;
				case 7: return AIOAIO.Range.Bipolar10;
			}
			return AIOAIO.Range.NoChange;
		}
		#endregion

		private void EnableGo(bool enable)
		{
			DeviceCombo.Enabled = enable;
			SetRangeRadiosEnabled(enable);
			// Iterates the group box's children, so every log-format radio is toggled without
			// naming each.
			foreach (Control rb in LogFormatRadios.Controls)
				rb.Enabled = enable;
			DifferentialCheck.Enabled = enable;
			HzEdit.Enabled = enable;
			GoButton.Enabled = enable;
		}

		private void EnableStop(bool enable)
		{
			StopButton.Enabled = enable;
		}

		/// <summary>
		/// The control string is copied as ASCII into an unmanaged buffer freed right after the
		/// call; olen starts equal to the input length and is passed by reference to the driver.
		/// </summary>
		private uint DoDMAPiongControl(string control)
        {
			byte[] strbuf = Encoding.ASCII.GetBytes(control);
			uint buflen = (uint)strbuf.Length;
			uint olen = buflen;
			IntPtr pBuf = Marshal.AllocHGlobal(strbuf.Length);
			Marshal.Copy(strbuf,0,pBuf,strbuf.Length);
			uint cfgerror = AIOAIO.PIO_DMAPiongControl(iBoard,pBuf,buflen,ref olen);
			Marshal.FreeHGlobal(pBuf);
			return cfgerror;
		}

		/// <summary>
		/// Designer layout; the radio buttons and Stop start disabled, and Go and Stop are the
		/// form's Accept and Cancel buttons, so Enter and Esc trigger them.
		/// </summary>
		private void InitializeComponent()
		{
			this.ControlPanel = new System.Windows.Forms.Panel();
			this.DepthLabel = new System.Windows.Forms.Label();
			this.GroupBox1 = new System.Windows.Forms.GroupBox();
			this.DeviceCombo = new System.Windows.Forms.ComboBox();
			this.RangeRadios = new System.Windows.Forms.GroupBox();
			this.rbRange12 = new System.Windows.Forms.RadioButton();
			this.rbRange5 = new System.Windows.Forms.RadioButton();
			this.rbRange2_5 = new System.Windows.Forms.RadioButton();
			this.rbRange1_25 = new System.Windows.Forms.RadioButton();
			this.rbRange0_625 = new System.Windows.Forms.RadioButton();
			this.rbRange0_3125 = new System.Windows.Forms.RadioButton();
			this.rbRangeReserved = new System.Windows.Forms.RadioButton();
			this.rbRange10 = new System.Windows.Forms.RadioButton();
			this.Panel3 = new System.Windows.Forms.Panel();
			this.Label3 = new System.Windows.Forms.Label();
			this.Label1 = new System.Windows.Forms.Label();
			this.DifferentialCheck = new System.Windows.Forms.CheckBox();
			this.ChEdit = new System.Windows.Forms.TextBox();
			this.HzEdit = new System.Windows.Forms.TextBox();
			this.LogFormatRadios = new System.Windows.Forms.GroupBox();
			this.rbLogNone = new System.Windows.Forms.RadioButton();
			this.rbLogRaw = new System.Windows.Forms.RadioButton();
			this.rbLogSingle = new System.Windows.Forms.RadioButton();
			this.rbLogAll = new System.Windows.Forms.RadioButton();
			this.rbLogClear = new System.Windows.Forms.RadioButton();
			this.Panel2 = new System.Windows.Forms.Panel();
			this.GoButton = new System.Windows.Forms.Button();
			this.StopButton = new System.Windows.Forms.Button();
			this.LogMemo = new System.Windows.Forms.TextBox();
			this.ControlPanel.SuspendLayout();
			this.GroupBox1.SuspendLayout();
			this.RangeRadios.SuspendLayout();
			this.Panel3.SuspendLayout();
			this.LogFormatRadios.SuspendLayout();
			this.Panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// ControlPanel
			// 
			this.ControlPanel.Controls.Add(this.DepthLabel);
			this.ControlPanel.Controls.Add(this.RangeRadios);
			this.ControlPanel.Controls.Add(this.DifferentialCheck);
			this.ControlPanel.Controls.Add(this.GroupBox1);
			this.ControlPanel.Controls.Add(this.Panel3);
			this.ControlPanel.Controls.Add(this.LogFormatRadios);
			this.ControlPanel.Controls.Add(this.Panel2);
			this.ControlPanel.Dock = System.Windows.Forms.DockStyle.Right;
			this.ControlPanel.Location = new System.Drawing.Point(216, 0);
			this.ControlPanel.Name = "ControlPanel";
			this.ControlPanel.Size = new System.Drawing.Size(294, 569);
			this.ControlPanel.TabIndex = 0;
			// 
			// DepthLabel
			// 
			this.DepthLabel.Location = new System.Drawing.Point(182, 510);
			this.DepthLabel.Name = "DepthLabel";
			this.DepthLabel.Size = new System.Drawing.Size(100, 17);
			this.DepthLabel.TabIndex = 0;
			this.DepthLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// GroupBox1
			// 
			this.GroupBox1.Controls.Add(this.DeviceCombo);
			this.GroupBox1.Location = new System.Drawing.Point(3, 140);
			this.GroupBox1.Name = "GroupBox1";
			this.GroupBox1.Size = new System.Drawing.Size(285, 55);
			this.GroupBox1.TabIndex = 1;
			this.GroupBox1.TabStop = false;
			this.GroupBox1.Text = "Device";
			// 
			// DeviceCombo
			// 
			this.DeviceCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.DeviceCombo.Location = new System.Drawing.Point(14, 19);
			this.DeviceCombo.Name = "DeviceCombo";
			this.DeviceCombo.Size = new System.Drawing.Size(258, 21);
			this.DeviceCombo.TabIndex = 0;
			// 
			// RangeRadios
			// 
			this.RangeRadios.Controls.Add(this.rbRange12);
			this.RangeRadios.Controls.Add(this.rbRange5);
			this.RangeRadios.Controls.Add(this.rbRange2_5);
			this.RangeRadios.Controls.Add(this.rbRange1_25);
			this.RangeRadios.Controls.Add(this.rbRange0_625);
			this.RangeRadios.Controls.Add(this.rbRange0_3125);
			this.RangeRadios.Controls.Add(this.rbRangeReserved);
			this.RangeRadios.Controls.Add(this.rbRange10);
			this.RangeRadios.Location = new System.Drawing.Point(3, 201);
			this.RangeRadios.Name = "RangeRadios";
			this.RangeRadios.Size = new System.Drawing.Size(200, 178);
			this.RangeRadios.TabIndex = 2;
			this.RangeRadios.TabStop = false;
			this.RangeRadios.Text = "Range";
			// 
			// rbRange12
			// 
			this.rbRange12.AutoSize = true;
			this.rbRange12.Enabled = false;
			this.rbRange12.Location = new System.Drawing.Point(10, 20);
			this.rbRange12.Name = "rbRange12";
			this.rbRange12.Size = new System.Drawing.Size(50, 17);
			this.rbRange12.TabIndex = 0;
			this.rbRange12.Text = "±12V";
			// 
			// rbRange5
			// 
			this.rbRange5.AutoSize = true;
			this.rbRange5.Enabled = false;
			this.rbRange5.Location = new System.Drawing.Point(10, 40);
			this.rbRange5.Name = "rbRange5";
			this.rbRange5.Size = new System.Drawing.Size(44, 17);
			this.rbRange5.TabIndex = 1;
			this.rbRange5.Text = "±5V";
			// 
			// rbRange2_5
			// 
			this.rbRange2_5.AutoSize = true;
			this.rbRange2_5.Enabled = false;
			this.rbRange2_5.Location = new System.Drawing.Point(10, 60);
			this.rbRange2_5.Name = "rbRange2_5";
			this.rbRange2_5.Size = new System.Drawing.Size(53, 17);
			this.rbRange2_5.TabIndex = 2;
			this.rbRange2_5.Text = "±2.5V";
			// 
			// rbRange1_25
			// 
			this.rbRange1_25.AutoSize = true;
			this.rbRange1_25.Enabled = false;
			this.rbRange1_25.Location = new System.Drawing.Point(10, 80);
			this.rbRange1_25.Name = "rbRange1_25";
			this.rbRange1_25.Size = new System.Drawing.Size(59, 17);
			this.rbRange1_25.TabIndex = 3;
			this.rbRange1_25.Text = "±1.25V";
			// 
			// rbRange0_625
			// 
			this.rbRange0_625.AutoSize = true;
			this.rbRange0_625.Enabled = false;
			this.rbRange0_625.Location = new System.Drawing.Point(10, 100);
			this.rbRange0_625.Name = "rbRange0_625";
			this.rbRange0_625.Size = new System.Drawing.Size(59, 17);
			this.rbRange0_625.TabIndex = 4;
			this.rbRange0_625.Text = "±.625V";
			// 
			// rbRange0_3125
			// 
			this.rbRange0_3125.AutoSize = true;
			this.rbRange0_3125.Enabled = false;
			this.rbRange0_3125.Location = new System.Drawing.Point(10, 120);
			this.rbRange0_3125.Name = "rbRange0_3125";
			this.rbRange0_3125.Size = new System.Drawing.Size(65, 17);
			this.rbRange0_3125.TabIndex = 5;
			this.rbRange0_3125.Text = "±.3125V";
			// 
			// rbRangeReserved
			// 
			this.rbRangeReserved.AutoSize = true;
			this.rbRangeReserved.Enabled = false;
			this.rbRangeReserved.Location = new System.Drawing.Point(10, 137);
			this.rbRangeReserved.Name = "rbRangeReserved";
			this.rbRangeReserved.Size = new System.Drawing.Size(66, 17);
			this.rbRangeReserved.TabIndex = 6;
			this.rbRangeReserved.Text = "reserved";
			// 
			// rbRange10
			// 
			this.rbRange10.AutoSize = true;
			this.rbRange10.Enabled = false;
			this.rbRange10.Location = new System.Drawing.Point(10, 155);
			this.rbRange10.Name = "rbRange10";
			this.rbRange10.Size = new System.Drawing.Size(50, 17);
			this.rbRange10.TabIndex = 7;
			this.rbRange10.Text = "±10V";
			// 
			// Panel3
			// 
			this.Panel3.Controls.Add(this.Label3);
			this.Panel3.Controls.Add(this.Label1);
			this.Panel3.Controls.Add(this.ChEdit);
			this.Panel3.Controls.Add(this.HzEdit);
			this.Panel3.Location = new System.Drawing.Point(6, 408);
			this.Panel3.Name = "Panel3";
			this.Panel3.Size = new System.Drawing.Size(269, 96);
			this.Panel3.TabIndex = 3;
			// 
			// Label3
			// 
			this.Label3.Location = new System.Drawing.Point(122, 13);
			this.Label3.Name = "Label3";
			this.Label3.Size = new System.Drawing.Size(143, 20);
			this.Label3.TabIndex = 0;
			this.Label3.Text = "Channels";
			this.Label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// Label1
			// 
			this.Label1.Location = new System.Drawing.Point(0, 56);
			this.Label1.Name = "Label1";
			this.Label1.Size = new System.Drawing.Size(294, 17);
			this.Label1.TabIndex = 1;
			this.Label1.Text = "Speed (decimal Hz)";
			this.Label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// DifferentialCheck
			// 
			this.DifferentialCheck.Location = new System.Drawing.Point(3, 510);
			this.DifferentialCheck.Name = "DifferentialCheck";
			this.DifferentialCheck.Size = new System.Drawing.Size(266, 19);
			this.DifferentialCheck.TabIndex = 0;
			this.DifferentialCheck.Text = "Differential";
			this.DifferentialCheck.Click += new System.EventHandler(this.DifferentialCheckClick);
			// 
			// ChEdit
			// 
			this.ChEdit.Location = new System.Drawing.Point(8, 35);
			this.ChEdit.Name = "ChEdit";
			this.ChEdit.Size = new System.Drawing.Size(258, 20);
			this.ChEdit.TabIndex = 1;
			this.ChEdit.Text = "8";
			// 
			// HzEdit
			// 
			this.HzEdit.Location = new System.Drawing.Point(3, 73);
			this.HzEdit.Name = "HzEdit";
			this.HzEdit.Size = new System.Drawing.Size(278, 20);
			this.HzEdit.TabIndex = 2;
			this.HzEdit.Text = "100000";
			// 
			// LogFormatRadios
			// 
			this.LogFormatRadios.Controls.Add(this.rbLogNone);
			this.LogFormatRadios.Controls.Add(this.rbLogRaw);
			this.LogFormatRadios.Controls.Add(this.rbLogSingle);
			this.LogFormatRadios.Controls.Add(this.rbLogAll);
			this.LogFormatRadios.Controls.Add(this.rbLogClear);
			this.LogFormatRadios.Dock = System.Windows.Forms.DockStyle.Top;
			this.LogFormatRadios.Location = new System.Drawing.Point(0, 0);
			this.LogFormatRadios.Name = "LogFormatRadios";
			this.LogFormatRadios.Size = new System.Drawing.Size(294, 134);
			this.LogFormatRadios.TabIndex = 4;
			this.LogFormatRadios.TabStop = false;
			this.LogFormatRadios.Text = "Log Format";
			// 
			// rbLogNone
			// 
			this.rbLogNone.AutoSize = true;
			this.rbLogNone.Enabled = false;
			this.rbLogNone.Location = new System.Drawing.Point(10, 20);
			this.rbLogNone.Name = "rbLogNone";
			this.rbLogNone.Size = new System.Drawing.Size(51, 17);
			this.rbLogNone.TabIndex = 0;
			this.rbLogNone.TabStop = true;
			this.rbLogNone.Text = "None";
			this.rbLogNone.UseVisualStyleBackColor = true;
			// 
			// rbLogRaw
			// 
			this.rbLogRaw.AutoSize = true;
			this.rbLogRaw.Enabled = false;
			this.rbLogRaw.Location = new System.Drawing.Point(10, 40);
			this.rbLogRaw.Name = "rbLogRaw";
			this.rbLogRaw.Size = new System.Drawing.Size(47, 17);
			this.rbLogRaw.TabIndex = 1;
			this.rbLogRaw.TabStop = true;
			this.rbLogRaw.Text = "Raw";
			this.rbLogRaw.UseVisualStyleBackColor = true;
			// 
			// rbLogSingle
			// 
			this.rbLogSingle.AutoSize = true;
			this.rbLogSingle.Enabled = false;
			this.rbLogSingle.Location = new System.Drawing.Point(10, 60);
			this.rbLogSingle.Name = "rbLogSingle";
			this.rbLogSingle.Size = new System.Drawing.Size(92, 17);
			this.rbLogSingle.TabIndex = 2;
			this.rbLogSingle.TabStop = true;
			this.rbLogSingle.Text = "Single Sample";
			this.rbLogSingle.UseVisualStyleBackColor = true;
			// 
			// rbLogAll
			// 
			this.rbLogAll.AutoSize = true;
			this.rbLogAll.Checked = true;
			this.rbLogAll.Enabled = false;
			this.rbLogAll.Location = new System.Drawing.Point(10, 80);
			this.rbLogAll.Name = "rbLogAll";
			this.rbLogAll.Size = new System.Drawing.Size(83, 17);
			this.rbLogAll.TabIndex = 3;
			this.rbLogAll.TabStop = true;
			this.rbLogAll.Text = "All Channels";
			this.rbLogAll.UseVisualStyleBackColor = true;
			// 
			// rbLogClear
			// 
			this.rbLogClear.AutoSize = true;
			this.rbLogClear.Enabled = false;
			this.rbLogClear.Location = new System.Drawing.Point(10, 100);
			this.rbLogClear.Name = "rbLogClear";
			this.rbLogClear.Size = new System.Drawing.Size(63, 17);
			this.rbLogClear.TabIndex = 4;
			this.rbLogClear.TabStop = true;
			this.rbLogClear.Text = "Clear All";
			this.rbLogClear.UseVisualStyleBackColor = true;
			// 
			// Panel2
			// 
			this.Panel2.Controls.Add(this.GoButton);
			this.Panel2.Controls.Add(this.StopButton);
			this.Panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.Panel2.Location = new System.Drawing.Point(0, 535);
			this.Panel2.Name = "Panel2";
			this.Panel2.Size = new System.Drawing.Size(294, 34);
			this.Panel2.TabIndex = 5;
			// 
			// GoButton
			// 
			this.GoButton.Location = new System.Drawing.Point(6, 6);
			this.GoButton.Name = "GoButton";
			this.GoButton.Size = new System.Drawing.Size(120, 24);
			this.GoButton.TabIndex = 0;
			this.GoButton.Text = "&Go";
			this.GoButton.Click += new System.EventHandler(this.GoButtonClick);
			// 
			// StopButton
			// 
			this.StopButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.StopButton.Enabled = false;
			this.StopButton.Location = new System.Drawing.Point(166, 6);
			this.StopButton.Name = "StopButton";
			this.StopButton.Size = new System.Drawing.Size(120, 24);
			this.StopButton.TabIndex = 1;
			this.StopButton.Text = "&Stop";
			this.StopButton.Click += new System.EventHandler(this.StopButtonClick);
			// 
			// LogMemo
			// 
			this.LogMemo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.LogMemo.Location = new System.Drawing.Point(0, 0);
			this.LogMemo.Multiline = true;
			this.LogMemo.Name = "LogMemo";
			this.LogMemo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.LogMemo.Size = new System.Drawing.Size(510, 569);
			this.LogMemo.TabIndex = 1;
			this.LogMemo.WordWrap = false;
			// 
			// MainForm
			// 
			this.AcceptButton = this.GoButton;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.CancelButton = this.StopButton;
			this.ClientSize = new System.Drawing.Size(510, 569);
			this.Controls.Add(this.ControlPanel);
			this.Controls.Add(this.LogMemo);
			this.Name = "MainForm";
			this.Text = "A/D Logging Demo";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.ControlPanel.ResumeLayout(false);
			this.GroupBox1.ResumeLayout(false);
			this.RangeRadios.ResumeLayout(false);
			this.RangeRadios.PerformLayout();
			this.Panel3.ResumeLayout(false);
			this.Panel3.PerformLayout();
			this.LogFormatRadios.ResumeLayout(false);
			this.LogFormatRadios.PerformLayout();
			this.Panel2.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes only the designer's component container; the data and logging threads are
			// not touched here.
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
	}
}
