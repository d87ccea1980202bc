/*
 * Binds a native data-acquisition driver, AIOAIO.DLL, to C# through cdecl entry points grouped by
 * prefix: board identity (BRD_), analog output (DAC_), analog input over two sequencers (ADC_),
 * and register, interrupt and DMA access (PIO_). A board is picked by a UInt64 index, and most
 * entry points return a UInt32 status that equals ERROR_SUCCESS on success. A few managed wrappers
 * at the end stage strings and arrays in unmanaged memory, or fix the interrupt index, before
 * calling the matching extern.
 */
using AIOAIONet;
using System;
using System.ComponentModel.Design;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;

namespace AIOAIONet
{
    public class AIOAIO
    {
        /// <summary>
        /// Status value that the wrappers below compare native return codes against.
        /// </summary>
        public const UInt32 ERROR_SUCCESS = 0;
        public const UInt64 biAuto = 0;
        public const UInt64 biNone = 0xFFFFFFFFFFFFFFFF;
        /// <summary>
        /// All ones addresses every channel; the entry points below take it as their channel
        /// default.
        /// </summary>
        public const UInt32 ciAll = 0xFFFFFFFF;
        /// <summary>
        /// Same UInt32 type as the offset argument of the PIO_ register calls; the control register
        /// is 4 above the data register (72 - 68).
        /// </summary>
        public const UInt32 DIOControlRegisterOffset = 72;
        public const UInt32 DIODataRegisterOffset = 68;

        /// <summary>
        /// Passed to ADC_SetCallback; the uint base type keeps it 32 bits wide across the native
        /// boundary.
        /// </summary>
        public enum CallbackType : uint
        {
            Raw = 0,
            Volts = 1,
            Current = 2
        }
        /// <summary>
        /// Selects how ADC_ConfigureAcquire reads its chunk argument.
        /// </summary>
        public enum ChunkingType : uint
        {
            Auto = 0,
            Size = 1,
            Rate = 2
        }

        /// <summary>
        /// Has a single member, which the PIO_ interrupt wrappers below supply.
        /// </summary>
        public enum IRQIndex : uint
        {
            Only = 0
        }

        /// <summary>
        /// Members are codes handed straight to the driver. NoChange is all ones and serves as the
        /// default wherever a call should keep the current range. Code0 to Code10 are plain small
        /// integers kept in the same enum.
        /// </summary>
        public enum Range : uint
        {
            NoChange = 0xFFFFFFFF,
            Unipolar10 = 0x30313055,
            Unipolar5 = 0x35303055,
            Bipolar24 = 0x3432E142,	/* 24V */
            Bipolar20 = 0x3032E142,
            Bipolar12 = 0x3231E142,
            Bipolar10 = 0x3031E142,
            Bipolar5 = 0x3530E142,
            Bipolar2_5 = 0xBD32E142,
            Bipolar1_25 = 0xBC31E142,
            Bipolar_625 = 0x3835E142,
            Bipolar_3125 = 0x3331E142,
            Current420 = 0x30323449,
            Current020 = 0x30323049,
            Current024 = 0x34323049,
            Code0 = 0,
            Code1 = 1,
            Code2 = 2,
            Code3 = 3,
            Code4 = 4,
            Code5 = 5,
            Code6 = 6,
            Code7 = 7,
            Code8 = 8,
            Code9 = 9,
            Code10 = 10
        }

        /// <summary>
        /// Chooses one of the two ADC sequencers. Every ADC_ entry point takes it except
        /// ADC_SetDifferential and ADC_GetImmediateScanV.
        /// </summary>
        public enum Sequencer : uint
        {
            First = 0,
            Second = 1
        }

        /// <summary>
        /// Unlike most entry points, returns its UInt64 result directly instead of a status code.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt64 BRD_GetHighestBoardIndex();
        /// <summary>
        /// Writes the name into a caller-allocated buffer of bufLen characters; BRD_GetName below
        /// wraps this wide variant.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 BRD_GetNameW(UInt64 iBoard, UInt32 bufLen, IntPtr pNameBuf, ref UInt32 pNameLen);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 BRD_GetNameA(UInt64 iBoard, UInt32 bufLen, IntPtr pNameBuf, ref UInt32 pNameLen);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 BRD_GetSerialNumber(UInt64 iBoard, out UInt64 serialNumber);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 BRD_Reset(UInt64 iBoard);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 BRD_SleepDevice(UInt64 iBoard);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 BRD_GetID(UInt64 iBoard, out UInt64 pID);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 BRD_GetRev(UInt64 iBoard, out UInt32 pRev);

        /// <summary>
        /// Default values on an extern are filled in by the C# caller, so DAC_SetRange1(board)
        /// addresses every channel with Range.NoChange.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 DAC_SetRange1(UInt64 iBoard, UInt32 ch = ciAll, Range range = Range.NoChange);
        /// <summary>
        /// pRangeCodes must point to rangeCt range codes in unmanaged memory.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 DAC_SetRangeAll(UInt64 iBoard, Int32 rangeCt, IntPtr pRangeCodes);
        /// <summary>
        /// When raw is omitted, the call sends ulong.MaxValue.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 DAC_OutputCounts(UInt64 iBoard, UInt32 ch = ciAll, UInt64 raw = ulong.MaxValue);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 DAC_OutputV(UInt64 iBoard, UInt32 ch = ciAll, double V = 0);
        /// <summary>
        /// V points to Ct doubles in unmanaged memory.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 DAC_OutputVAll(UInt64 iBoard, UInt32 Ct, IntPtr V);
        /// <summary>
        /// Takes one raw value together with a count, not a pointer to an array.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 DAC_OutputAll(UInt64 iBoard, UInt32 Ct, UInt64 raw);

        /// <summary>
        /// Unlike DAC_SetRange1, omitting range here selects Bipolar10 rather than NoChange.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_SetRange1(UInt64 iBoard, Sequencer ADC, UInt32 channel = ciAll, Range range = Range.Bipolar10);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_SetRangeAll(UInt64 iBoard, Sequencer ADC, UInt32 rangeCt, IntPtr ranges);
        /// <summary>
        /// A C# bool is marshalled by default as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_SetDifferential(UInt64 iBoard, bool bDifferential);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_SetRate(UInt64 iBoard, Sequencer ADC, double Hz);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_GetRate(UInt64 iBoard, Sequencer ADC, ref double Hz);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_SetChannelCount(UInt64 iBoard, Sequencer ADC, UInt32 numChannels);
        /// <summary>
        /// ch has no default, so a channel must be named, while range defaults to NoChange.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_GetImmediateV(UInt64 iBoard, Sequencer ADC, out double V, UInt32 ch, Range range = Range.NoChange);
        /// <summary>
        /// Takes a raw pointer; the overload at ADC_GetImmediateScanV(UInt64, double[], Range)
        /// manages the buffer for managed callers.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_GetImmediateScanV(UInt64 iBoard, IntPtr V, Range range = Range.NoChange);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_ConfigureAcquire(UInt64 iBoard, Sequencer ADC, ChunkingType chunkingType, UInt32 chunk);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_AcquireBlock(UInt64 iBoard, Sequencer ADC, Int32 sampleCt);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_AcquireStream(UInt64 iBoard, Sequencer ADC);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_AcquireEnd(UInt64 iBoard, Sequencer ADC);
        /// <summary>
        /// callback is a native function pointer. A delegate converted with
        /// Marshal.GetFunctionPointerForDelegate must stay referenced for as long as the driver may
        /// call it, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_SetCallback(UInt64 iBoard, Sequencer ADC, CallbackType callbackType, IntPtr callback);
        /// <summary>
        /// The arrays are buffers of at least DataCt elements that the caller passes in and the
        /// driver fills.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_GetDataV(UInt64 iBoard, Sequencer ADC, UInt32 DataCt, out UInt32 pGotDataCt, [Out] double[] Data, [Out] UInt16[] Status, [Out] UInt16[] Timestamps);
        /// <summary>
        /// Same contract as ADC_GetDataV, but it returns UInt16 samples instead of doubles.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_GetDataRaw(UInt64 iBoard, Sequencer ADC, UInt32 DataCt, out UInt32 pGotDataCt, [Out] UInt16[] Data, [Out] UInt16[] Status, [Out] UInt16[] Timestamps);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_PollData(UInt64 iBoard, Sequencer ADC);
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 ADC_ClearData(UInt64 iBoard, Sequencer ADC);

        /// <summary>
        /// The PIO_In calls return the register value itself rather than a status.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte PIO_In8(UInt64 iBoard, UInt32 offset);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 PIO_In16(UInt64 iBoard, UInt32 offset);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_In32(UInt64 iBoard, UInt32 offset);

        /// <summary>
        /// The PIO_Out calls write one value at the offset and return a status.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_Out8(UInt64 iBoard, UInt32 offset, byte data);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_Out16(UInt64 iBoard, UInt32 offset, UInt16 data);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_Out32(UInt64 iBoard, UInt32 offset, UInt32 data);

        /// <summary>
        /// The string-I/O calls move dataCt elements. Arrays of blittable primitives are pinned
        /// during the call, so values the driver writes land in the caller's array.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_INS8(UInt64 iBoard, UInt32 offset, UInt32 dataCt, Byte[] data);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_INS16(UInt64 iBoard, UInt32 offset, UInt32 dataCt, UInt16[] data);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_INS32(UInt64 iBoard, UInt32 offset, UInt32 dataCt, UInt32[] data);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_OUTS8(UInt64 iBoard, UInt32 Offset, UInt32 DataCt, Byte[] Data);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_OUTS16(UInt64 iBoard, UInt32 Offset, UInt32 DataCt, UInt16[] Data);

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_OUTS32(UInt64 iBoard, UInt32 Offset, UInt32 DataCt, UInt32[] Data);

        /// <summary>
        /// The three IRQ externs take an explicit index; the one-argument overloads below supply
        /// IRQIndex.Only.
        /// </summary>
        [DllImport("AIOAIO.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_WaitForIRQ(UInt64 iBoard, IRQIndex IRQIndex);

        [DllImport("AIOAIO.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_PollForIRQ(UInt64 iBoard, IRQIndex IRQIndex);

        [DllImport("AIOAIO.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_AbortIRQWait(UInt64 iBoard, IRQIndex IRQIndex);

        /// <summary>
        /// Gives back the driver's device handle through the out parameter.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_GetDeviceHandle(UInt64 iBoard, out IntPtr hDevice);

        //It is the responsibility of the caller to manage the overlap object

        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_DMAPiongControl(UInt64 iBoard, IntPtr pControlReply, UInt32 controlSize, ref UInt32 replySize);

        /// <summary>
        /// Reads dataSize bytes into pData, with completion tracked through the caller's overlap
        /// object.
        /// </summary>
        [DllImport("AIOAIO.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 PIO_DMAPiongIn(UInt64 iBoard, IntPtr pData, UInt32 dataSize, ref OVERLAPPED pOverlap);

        /// <summary>
        /// Allocates room for 256 UTF-16 characters, lets the driver fill it, and turns it into a
        /// string. On failure Name gets a fixed message instead. The native status is returned
        /// either way.
        /// </summary>
        internal static uint BRD_GetName(UInt64 iBoard, out string Name)
        {
            uint e = ERROR_SUCCESS;
            uint len = 256;
            // 256 characters at 2 bytes each gives 512 bytes, matching the bufLen of 256 passed to
            // the wide call.
            IntPtr pStr = Marshal.AllocHGlobal((int)len * 2);
            e = BRD_GetNameW(iBoard, len, pStr, ref len);
            if (e == ERROR_SUCCESS)
            {
                // PtrToStringUni reads up to the first null character in the buffer.
                Name = Marshal.PtrToStringUni(pStr);
            }
            else
            {
                Name = "error during BRD_GetName";
            }
            // Runs on both the success and the failure path, so the unmanaged buffer is freed
            // before returning.
            Marshal.FreeHGlobal(pStr);
            return e;

        }

        /// <summary>
        /// The native call gets no length, so V.Length alone sizes the buffer, at 8 bytes per
        /// double. For example, a 16-element array gives 128 bytes, and 16 values are copied back
        /// into V.
        /// </summary>
        internal static uint ADC_GetImmediateScanV(UInt64 iBoard, double[] V, Range range = Range.NoChange)
        {
            IntPtr pV = Marshal.AllocHGlobal(V.Length * 8);
            UInt32 ret = ADC_GetImmediateScanV(iBoard, pV, range);
            Marshal.Copy(pV, V, 0, V.Length);	// copies from the pointer to the array
            Marshal.FreeHGlobal(pV);
            return ret;
        }

        internal static uint PIO_WaitForIRQ(UInt64 iBoard)
        {
            // The explicit class name and the second argument make this resolve to the extern
            // rather than recursing into this overload.
            return AIOAIO.PIO_WaitForIRQ(iBoard, IRQIndex.Only);
        }

        internal static uint PIO_PollForIRQ(UInt64 iBoard)
        {
            // Same forwarding as PIO_WaitForIRQ, with IRQIndex.Only.
            return AIOAIO.PIO_PollForIRQ(iBoard, IRQIndex.Only);
        }

        internal static uint PIO_AbortIRQWait(UInt64 iBoard)
        {
            // Same forwarding, aimed at the abort entry point.
            return AIOAIO.PIO_AbortIRQWait(iBoard, IRQIndex.Only);
        }

    }
}
