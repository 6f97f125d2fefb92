/*
 * Names the card-slot states and lays out a reader status record with sequential,
 * Unicode-marshalled fields for native interop.
 */
using System;
using System.Runtime.InteropServices;

enum SlotState
{
    NoReader = 0, Empty = 1, Present = 2, Unresponsive = 3, Busy = 4, Reading = 5
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
struct ReaderState
{
    [MarshalAs(UnmanagedType.LPWStr)] public String Reader;
    public IntPtr UserData;
    public int CurrentState;
    public int EventState;
    public int AtrLen;
    /// <summary>
    /// Marshalled inline as a fixed 36-byte block.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] Atr;
}
