using System;
using System.Runtime.InteropServices;

namespace CW_hook
{
    /// <summary>
    /// The header of one packet of samples, as winmm reads it (WAVEHDR).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WAVEHDR
    {
        public IntPtr lpData;
        public int dwBufferLength;
        public int dwBytesRecorded;
        public IntPtr dwUser;
        public int dwFlags;
        public int dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }

    /// <summary>
    /// The description of one output device (WAVEOUTCAPS).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct WAVEOUTCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MM_Generator.C_MAXPNAMELEN)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
        public uint dwSupport;
    }

    /// <summary>
    /// The format of the samples, in the layout of WAVEFORMATEX that waveOutOpen reads. A class, so
    /// that waveOutOpen hands the driver a pointer to it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class WAVEFORMAT
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;

        public WAVEFORMAT(int rate, int bits, int channels)
        {
            wFormatTag = (ushort)WaveFormats.Pcm;
            nChannels = (ushort)channels;
            nSamplesPerSec = (uint)rate;
            wBitsPerSample = (ushort)bits;
            nBlockAlign = (ushort)(channels * bits / 8);
            nAvgBytesPerSec = nSamplesPerSec * nBlockAlign;
        }
    }
}
