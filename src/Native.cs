/*
 * Wraps the Windows smart-card API: P/Invoke declarations for winscard.dll plus an exception that
 * carries the raw PC/SC return code. Callers check each return value and throw PcScException on
 * any non-zero code. The exception then sorts the code: either a lost context, which calls for a
 * fresh context, or a short application code that the HTTP layer sends back to the page.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal class PcScException : Exception
{
    /// <summary>
    /// Raw PC/SC return value, kept so the HTTP layer can echo it as 8 hex digits.
    /// </summary>
    public int Code;
    public PcScException(int code, string what)
        : base(what + " a échoué : 0x" + code.ToString("X8")) { Code = code; }

    /// contexte PC/SC invalidé
    public static bool IsContextLost(int code)
    {
        // unchecked is needed because these values exceed int.MaxValue; as negative ints they
        // match what the native calls return.
        return code == unchecked((int)0x8010001E)      // SCARD_E_SERVICE_STOPPED
            || code == unchecked((int)0x8010001D)      // SCARD_E_NO_SERVICE
            || code == unchecked((int)0x80100003)      // SCARD_E_INVALID_HANDLE
            || code == unchecked((int)0x80100013);     // SCARD_F_COMM_ERROR
    }

    /// <summary>
    /// Maps the raw code to the short error name returned to web pages. A code not listed falls
    /// through to the context-lost check and then to PCSC_ERROR.
    /// </summary>
    public string AppCode
    {
        get
        {
            if (Code == unchecked((int)0x8010000C) || Code == unchecked((int)0x80100069)) return "NO_CARD";
            if (Code == unchecked((int)0x80100066) || Code == unchecked((int)0x80100067)) return "UNRESPONSIVE_CARD";
            if (Code == unchecked((int)0x8010000B)) return "READER_BUSY";
            if (Code == unchecked((int)0x8010002E) || Code == unchecked((int)0x80100017)) return "NO_READER";
            if (IsContextLost(Code)) return "SERVICE_STOPPED";
            return "PCSC_ERROR";
        }
    }
}

internal static class Native
{
    [DllImport("winscard.dll")] public static extern int SCardEstablishContext(int scope, IntPtr reserved1, IntPtr reserved2, out IntPtr ctx);
    [DllImport("winscard.dll")] public static extern int SCardReleaseContext(IntPtr ctx);
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    public static extern int SCardListReadersW(IntPtr ctx, string groups, char[] readers, ref int len);
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    public static extern int SCardConnectW(IntPtr ctx, string reader, int share, int protocols, out IntPtr card, out int active);
    [DllImport("winscard.dll")] public static extern int SCardDisconnect(IntPtr card, int disposition);
    [DllImport("winscard.dll")]
    public static extern int SCardTransmit(IntPtr card, IntPtr sendPci, byte[] send, int sendLen, IntPtr recvPci, byte[] recv, ref int recvLen);
    [DllImport("winscard.dll")]
    public static extern int SCardGetAttrib(IntPtr card, int attr, byte[] buf, ref int len);
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    public static extern int SCardGetStatusChangeW(IntPtr ctx, int timeout, [In, Out] ReaderState[] states, int count);

    /// Liste les lecteurs PC/SC.
    public static string[] ListReaders(IntPtr ctx)
    {
        // Two-call pattern: the first call, with a null buffer, only reports the needed length in
        // chars, and the second fills the buffer.
        int len = 0;
        int rc = SCardListReadersW(ctx, null, null, ref len);
        if (rc == unchecked((int)0x8010002E)) return new string[0]; // SCARD_E_NO_READERS_AVAILABLE
        if (rc != 0) throw new PcScException(rc, "SCardListReaders");
        char[] buf = new char[len];
        rc = SCardListReadersW(ctx, null, buf, ref len);
        if (rc != 0) throw new PcScException(rc, "SCardListReaders");
        var list = new List<string>();
        // The buffer is a multi-string: names separated by NUL and ended by a double NUL, so the
        // split leaves empty entries, which are dropped.
        string all = new string(buf);
        foreach (string r in all.Split(new char[] { '\0' }))
            if (r.Length > 0) list.Add(r);
        return list.ToArray();
    }
}
