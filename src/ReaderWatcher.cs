/*
 * Polls every reader on a background thread every 400 ms and publishes the result as a new list in
 * Latest, which request threads read without locking. Each round lists the readers, reads their
 * current state with a zero timeout and turns the state bits into ReaderInfo flags. On any error
 * the list is emptied and this class's own context is released, so the next round starts a new
 * one.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal class ReaderInfo
{
    public string Name;
    public bool CardPresent;
    public bool Unresponsive;
    public bool InUse;
    public int Raw;
}

/// Surveille les lecteurs en continu pour détecter les cartes "muettes".
internal static class ReaderWatcher
{
    const int STATE_EXCLUSIVE = 0x80, STATE_INUSE = 0x100, STATE_MUTE = 0x200, STATE_PRESENT = 0x20;
    static IntPtr ctx = IntPtr.Zero;
    /// <summary>
    /// The list is replaced whole and never changed in place. Readers should copy the reference
    /// once, as Pick does.
    /// </summary>
    public static volatile List<ReaderInfo> Latest = new List<ReaderInfo>();

    public static void Start()
    {
        var t = new Thread(Loop);
        t.IsBackground = true;
        t.Start();
    }

    static void Loop()
    {
        while (true)
        {
            try { Latest = Snapshot(); }
            catch (Exception)
            {
                Latest = new List<ReaderInfo>();
                if (ctx != IntPtr.Zero)
                {
                    Native.SCardReleaseContext(ctx);
                    ctx = IntPtr.Zero;
                }
            }
            Thread.Sleep(400);
        }
    }

    internal static List<ReaderInfo> Snapshot()
    {
        if (ctx == IntPtr.Zero)
        {
            // ctx is set back to zero on failure so the next round retries instead of reusing a
            // bad handle.
            int rc = Native.SCardEstablishContext(PcSc.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx);
            if (rc != 0) { ctx = IntPtr.Zero; throw new PcScException(rc, "SCardEstablishContext"); }
        }
        string[] names = Native.ListReaders(ctx);
        var infos = new List<ReaderInfo>();
        if (names.Length == 0) return infos;
        var states = new ReaderState[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            states[i].Reader = names[i];
            states[i].Atr = new byte[36];
        }
        // A zero timeout makes this a snapshot instead of a wait. A timeout result is still
        // accepted, and EventState is used as it was read.
        int rc2 = Native.SCardGetStatusChangeW(ctx, 0, states, states.Length);
        if (rc2 != 0 && rc2 != unchecked((int)0x8010000A) /* TIMEOUT */)
            throw new PcScException(rc2, "SCardGetStatusChange");
        for (int i = 0; i < names.Length; i++)
        {
            int ev = states[i].EventState;
            infos.Add(new ReaderInfo
            {
                Name = names[i],
                CardPresent = (ev & STATE_PRESENT) != 0,
                Unresponsive = (ev & STATE_MUTE) != 0,
                InUse = (ev & (STATE_EXCLUSIVE | STATE_INUSE)) != 0,
                Raw = ev
            });
        }
        return infos;
    }

    /// Lecteur préféré : une carte utilisable s'il y en a une, sinon le premier.
    public static ReaderInfo Pick()
    {
        var l = Latest;
        foreach (var r in l)
            if (r.CardPresent && !r.Unresponsive && (r.Raw & STATE_EXCLUSIVE) == 0) return r;
        // Without a usable card, a reader with a mute or exclusively held card comes next, so the
        // connect route reports its real error.
        foreach (var r in l)
            if (r.CardPresent) return r;
        // When no reader holds a card, the first reader is returned so the connect route can
        // report NO_CARD. An empty list gives null, which is reported as NO_READER.
        return l.Count > 0 ? l[0] : null;
    }
}
