/*
 * Holds the one card session a page may run at a time. Authorize asks the user (not in kiosk
 * mode) and hands out the session token; Validate checks it on each protected request. The APDU
 * filter lets through only the read-only commands a driver-card download needs, plus the
 * last-download date write when every condition for it holds. EndSession is the single way out:
 * from the page, the session window, the watchdog or Quit. Gate guards the PC/SC connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;

internal class Session
{
    public string Token, Origin, App;
    /// Écriture de la date de dernier téléchargement accordée.
    public bool Stamp;
    /// <summary>
    /// File id (4 hex digits) chosen by the last successful SELECT by file id, or null.
    /// </summary>
    public string Selected;
    public bool Connected;
    public int Apdus, Stamps;
    public DateTime LastApdu = DateTime.UtcNow;
    public int ProgTotal, ProgDone;
    public string ProgLabel = "";
    public SessionWindow Window;
}

internal static class Broker
{
    public static bool CardWriteEnabled;
    public static Control Ui;
    public static readonly object Gate = new object();
    public static volatile Session Current;

    public static Dictionary<string, object> Error(string code, string message)
    {
        return new Dictionary<string, object> { { "error", code }, { "message", message } };
    }

    public static Dictionary<string, object> Authorize(string origin, bool kiosk, bool wantStamp, bool stampAllowed, out int status)
    {
        status = 409;
        if (Current != null) return Error("BUSY", "Une lecture est déjà en cours.");
        // The question waits on the UI thread without Gate, so card requests are not held up.
        if (!kiosk && (DialogResult)Ui.Invoke((Func<DialogResult>)(() => MessageBox.Show(
                "Le site " + origin + " demande à lire la carte conducteur.\n\nAutoriser la lecture ?",
                "Fenlevan Tachy", MessageBoxButtons.YesNo, MessageBoxIcon.Question))) != DialogResult.Yes)
        {
            Audit.Log("REFUS  lecture refusée par l'utilisateur app=" + origin);
            status = 403;
            return Error("REFUSED", "Lecture refusée par l'utilisateur.");
        }
        var random = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
        var s = new Session { Token = Hex.To(random, 16), Origin = origin, App = origin, Stamp = wantStamp && stampAllowed };
        lock (Gate)
        {
            // Another page may have been authorized while the user was answering.
            if (Current != null) return Error("BUSY", "Une lecture est déjà en cours.");
            Current = s;
            Ui.BeginInvoke((Action)(() => { s.Window = new SessionWindow(s); s.Window.Show(); }));
        }
        Audit.Log("SESSION  début app=" + s.App + (kiosk ? " kiosque" : "") + (s.Stamp ? " écriture-date" : ""));
        status = 200;
        return new Dictionary<string, object> { { "token", s.Token }, { "stamp", s.Stamp } };
    }

    public static Session Validate(string token, string origin)
    {
        var s = Current;
        return s != null && token == s.Token && (origin ?? "") == s.Origin ? s : null;
    }

    public static bool IsAllowedApdu(byte[] apdu, Session session)
    {
        if (apdu.Length < 4) return false;
        if (apdu[0] == 0x00 && (apdu[1] == 0xA4 || apdu[1] == 0xB0 || apdu[1] == 0xC0)) return true;
        if (apdu[0] == 0x80 && apdu[1] == 0x2A && apdu[2] == 0x90 && apdu[3] == 0x00) return true; // PERFORM HASH OF FILE
        if (apdu[0] == 0x00 && apdu[1] == 0x2A && apdu[2] == 0x9E && apdu[3] == 0x9A) return true; // PSO: COMPUTE DIGITAL SIGNATURE
        // seule écriture : la date de dernier téléchargement dans EF Card_Download (050E)
        return IsStampApdu(apdu) && CardWriteEnabled && session.Stamp && session.Selected == "050E";
    }

    public static bool IsStampApdu(byte[] apdu)
    {
        return apdu.Length == 9 && apdu[0] == 0x00 && apdu[1] == 0xD6 && apdu[2] == 0x00 && apdu[3] == 0x00 && apdu[4] == 0x04;
    }

    public static void Observe(Session session, byte[] apdu, byte[] response)
    {
        int n = response.Length;
        if (apdu.Length < 4 || apdu[0] != 0x00 || apdu[1] != 0xA4 || n < 2 || response[n - 2] != 0x90 || response[n - 1] != 0x00) return;
        bool byFileId = (apdu[2] == 0x00 || apdu[2] == 0x02) && apdu.Length >= 7 && apdu[4] == 2;
        session.Selected = byFileId ? Hex.To(new byte[] { apdu[5], apdu[6] }, 2) : null;
    }

    public static void EndSession(Session session, string message, bool finished)
    {
        lock (Gate)
        {
            if (Current != session) return;
            Current = null;
            if (session.Connected) { PcSc.Disconnect(); session.Connected = false; }
            Ui.BeginInvoke((Action)(() => { if (session.Window != null && !session.Window.IsDisposed) session.Window.Close(); }));
        }
        Audit.Log("SESSION  fin app=" + session.App + (finished ? " terminée" : " interrompue")
            + " apdus=" + session.Apdus + " écritures=" + session.Stamps + " : " + message);
    }

    public static void StartWatchdog()
    {
        var timer = new Timer { Interval = 500 };
        timer.Tick += (o, e) =>
        {
            var s = Current;
            if (s == null) return;
            if (s.Window != null) s.Window.ShowProgress(s.ProgDone, s.ProgTotal, s.ProgLabel);
            if (DateTime.UtcNow - s.LastApdu > TimeSpan.FromSeconds(60))
                EndSession(s, "Lecture abandonnée : aucune commande depuis 60 s.", false);
        };
        timer.Start();
    }
}

/// Fenêtre de session : l'application, la progression et le bouton "Interrompre".
internal class SessionWindow : Form
{
    readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top };
    readonly Label progress = new Label { Dock = DockStyle.Top };

    public SessionWindow(Session session)
    {
        Text = "Fenlevan Tachy";
        TopMost = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(360, 110);
        var stop = new Button { Text = "Interrompre", Dock = DockStyle.Bottom };
        stop.Click += (o, e) => Close();
        FormClosed += (o, e) => Broker.EndSession(session, "Lecture interrompue depuis la fenêtre.", false);
        Controls.Add(progress);
        Controls.Add(bar);
        Controls.Add(new Label { Dock = DockStyle.Top, Text = "Lecture de la carte pour " + session.App });
        Controls.Add(stop);
    }

    public void ShowProgress(int done, int total, string label)
    {
        bar.Maximum = Math.Max(1, total);
        bar.Value = done;
        progress.Text = done + " / " + total + (label.Length > 0 ? " — " + label : "");
    }
}
