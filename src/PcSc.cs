/*
 * Keeps one card connection for the whole process in static fields: the PC/SC context, the card
 * handle and the protocol header used on transmit. Connect always drops any earlier card first, so
 * at most one card is open. Transmit needs a prior Connect, and Disconnect frees both the handle
 * and the header. The shown callers make these calls under Broker.Gate.
 */
using System;
using System.Runtime.InteropServices;

internal static class PcSc
{
    internal const int SCARD_SCOPE_USER = 0;
    const int SCARD_SHARE_SHARED = 2;
    const int SCARD_PROTOCOL_T0_T1 = 3;
    const int SCARD_LEAVE_CARD = 0;
    const int SCARD_ATTR_ATR_STRING = 0x90303;

    /// <summary>
    /// pci points to unmanaged memory: it is allocated in Connect and freed only in Disconnect.
    /// </summary>
    static IntPtr ctx = IntPtr.Zero, card = IntPtr.Zero, pci = IntPtr.Zero;

    static void Check(int rc, string what)
    {
        if (rc != 0) throw new PcScException(rc, what);
    }

    /// Contexte établi à la demande.
    static void EnsureContext()
    {
        if (ctx == IntPtr.Zero)
            Check(Native.SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx), "SCardEstablishContext");
    }

    public static bool Connected { get { return card != IntPtr.Zero; } }

    /// <summary>
    /// Releases a context the service no longer honours. The card handle is only forgotten, because
    /// it belonged to that context.
    /// </summary>
    static void ResetContext()
    {
        if (ctx != IntPtr.Zero)
        {
            try { Native.SCardReleaseContext(ctx); } catch (Exception) { }
            ctx = IntPtr.Zero;
        }
        card = IntPtr.Zero;
    }

    public static string Connect(string reader, out int protocol)
    {
        Disconnect();
        EnsureContext();
        int rc = Native.SCardConnectW(ctx, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0_T1, out card, out protocol);
        // A lost context can only be recovered through a new one, so a restarted service costs one
        // retry instead of a failed request.
        if (PcScException.IsContextLost(rc))
        {
            // contexte perdu : contexte neuf, on retente
            ResetContext();
            EnsureContext();
            rc = Native.SCardConnectW(ctx, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0_T1, out card, out protocol);
        }
        Check(rc, "SCardConnect");
        // Builds the protocol header for SCardTransmit: the active protocol at offset 0 and the
        // header length 8 at offset 4, as in the SCARD_IO_REQUEST layout.
        pci = Marshal.AllocHGlobal(8);
        Marshal.WriteInt32(pci, 0, protocol);
        Marshal.WriteInt32(pci, 4, 8);
        // len comes back as the number of ATR bytes actually written, so only those bytes are
        // hex-encoded.
        var atr = new byte[36]; int len = atr.Length;
        Check(Native.SCardGetAttrib(card, SCARD_ATTR_ATR_STRING, atr, ref len), "SCardGetAttrib(ATR)");
        return Hex.To(atr, len);
    }

    public static byte[] Transmit(byte[] apdu)
    {
        if (card == IntPtr.Zero) throw new InvalidOperationException("Aucune carte connectée");
        // 65538 = 65536 (data) + 2 (SW1 SW2)
        var recv = new byte[65538]; int len = recv.Length;
        int rc = Native.SCardTransmit(card, pci, apdu, apdu.Length, IntPtr.Zero, recv, ref len);
        // The context is reset before Check throws, so the next Connect starts fresh. Because the
        // card handle is cleared, Transmit fails until the page reconnects.
        if (PcScException.IsContextLost(rc)) ResetContext();
        Check(rc, "SCardTransmit");
        var response = new byte[len];
        Buffer.BlockCopy(recv, 0, response, 0, len);
        return response;
    }

    public static void Disconnect()
    {
        if (card != IntPtr.Zero)
        {
            Native.SCardDisconnect(card, SCARD_LEAVE_CARD);
            card = IntPtr.Zero;
        }
        if (pci != IntPtr.Zero) { Marshal.FreeHGlobal(pci); pci = IntPtr.Zero; }
    }
}
