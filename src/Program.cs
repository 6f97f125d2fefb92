/*
 * Entry point. It builds the origin allow-lists from built-in values, command-line switches,
 * origins.txt and kiosk.txt, and allows one instance per port. It then starts the HTTP server, the
 * reader watcher and the broker watchdog before running the tray message loop. Kiosk origins are
 * always added to the general allow-list as well, and date-write origins survive only when card
 * writing is enabled. TrayContext owns the tray menu; on quit it ends any current session, logs,
 * and stops the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;


internal static class Program
{
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args)
    {
        // Self-test mode returns before any listener, mutex or window is created.
        if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args[1]);

        int port = 17613;
        var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {   // poste de dev
            "http://localhost:5173", "http://127.0.0.1:5173",
        };
        string baked = "https://app.example";
        // The trailing slash is removed because a browser's Origin header never ends with one.
        if (baked.Length > 0) origins.Add(baked.TrimEnd('/'));
        var kioskOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < args.Length; i++)
        {
            // A non-numeric port makes int.Parse throw, which stops start-up. --origin values are
            // added exactly as given, without trimming.
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--origin" && i + 1 < args.Length) origins.Add(args[++i]);
            else if (args[i] == "--kiosk-origin" && i + 1 < args.Length)
            {
                string k = args[++i].Trim().TrimEnd('/');
                origins.Add(k); kioskOrigins.Add(k);
            }
            else if (args[i] == "--allow-card-write") Broker.CardWriteEnabled = true;
        }
        // origines supplémentaires lues dans origins.txt
        try
        {
            string originsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "origins.txt");
            if (File.Exists(originsFile))
                foreach (string line in File.ReadAllLines(originsFile))
                {
                    string o = line.Trim().TrimEnd('/');
                    if (o.StartsWith("https://") || o.StartsWith("http://localhost") || o.StartsWith("http://127.0.0.1"))
                        origins.Add(o);
                }
        }
        catch (Exception) { }
        // kiosque : kiosk.txt, une origine par ligne. +date : le poste y autorise l'écriture
        // de la date de dernier téléchargement
        var stampOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string kioskFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kiosk.txt");
            if (File.Exists(kioskFile))
                foreach (string line in File.ReadAllLines(kioskFile))
                {
                    // Each line is an origin followed by optional tokens. Only a "+date" token
                    // adds the origin to the date-write set; other tokens are ignored.
                    string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    string o = parts[0].TrimEnd('/');
                    if (!(o.StartsWith("https://") || o.StartsWith("http://localhost") || o.StartsWith("http://127.0.0.1"))) continue;
                    origins.Add(o); kioskOrigins.Add(o);
                    for (int i = 1; i < parts.Length; i++) if (parts[i] == "+date") stampOrigins.Add(o);
                }
        }
        catch (Exception) { }
        if (!Broker.CardWriteEnabled) stampOrigins.Clear(); // l'opt-out protège aussi l'écriture date

        bool singleton;
        // The mutex name includes the port, so instances on different ports can run side by side.
        var mutex = new Mutex(true, "Local\\LorneVel-" + port, out singleton);
        if (!singleton)
        {
            MessageBox.Show("LorneVel est déjà lancé (icône dans la zone de notification).",
                "Fenlevan Tachy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }

        try { SetProcessDPIAware(); } catch (Exception) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Broker.Ui = new Control();
        // Reading Handle creates the control's window now, on this STA thread, which later runs
        // the message loop.
        var ignored = Broker.Ui.Handle;

        var server = new HttpServer(port, origins, kioskOrigins, stampOrigins);
        try { server.Start(); }
        catch (HttpListenerException e)
        {
            MessageBox.Show("Impossible d'ouvrir le port " + port + " : " + e.Message,
                "Fenlevan Tachy", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        ReaderWatcher.Start();
        Broker.StartWatchdog();
        Audit.Log("DÉMARRAGE port=" + port
            + (kioskOrigins.Count > 0
                ? " MODE KIOSQUE origines=" + string.Join(",", kioskOrigins)
                  + (stampOrigins.Count > 0 ? " ÉCRITURE-DATE=" + string.Join(",", stampOrigins) : "")
                : "")
            + (Broker.CardWriteEnabled ? " ÉCRITURE-CARTE-ACTIVÉE" : ""));
        Application.Run(new TrayContext(port, server, kioskOrigins.Count > 0));
        // Keeps the mutex referenced until the loop ends, so it is not collected and released
        // while a second instance could start.
        GC.KeepAlive(mutex);
        return 0;
    }
}

internal class TrayContext : ApplicationContext
{
    private readonly HttpServer server;
    private readonly NotifyIcon icon = new NotifyIcon();

    public TrayContext(int port, HttpServer server, bool kiosk)
    {
        this.server = server;
        var menu = new ContextMenuStrip();
        var head = new ToolStripMenuItem("LorneVel — port " + port + (kiosk ? " — MODE KIOSQUE" : ""))
        {
            Enabled = false
        };
        menu.Items.Add(head);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Ouvrir le journal d'audit", null, (s, e) => OpenAuditFolder());
        menu.Items.Add("Quitter", null, (s, e) => Quit());

        icon.Icon = TrayIcon.Create();
        icon.Text = kiosk ? "LorneVel — mode kiosque" : "LorneVel — en attente";
        icon.ContextMenuStrip = menu;
        icon.Visible = true;
        icon.ShowBalloonTip(2500, "Fenlevan Tachy",
            kiosk
            ? "LorneVel est actif en mode kiosque : les cartes sont lues sans fenêtre d'autorisation."
            : "LorneVel est actif. Une fenêtre vous demandera l'autorisation avant toute lecture de carte.",
            ToolTipIcon.Info);
    }

    private static void OpenAuditFolder()
    {
        try { Directory.CreateDirectory(Audit.Directory); Process.Start("explorer.exe", Audit.Directory); }
        catch (Exception) { }
    }

    private void Quit()
    {
        // Any running session is ended as not finished before the server stops taking requests.
        var s = Broker.Current;
        if (s != null) Broker.EndSession(s, "LorneVel a été fermé.", false);
        Audit.Log("ARRÊT");
        icon.Visible = false;
        server.Stop();
        // ExitThread ends Application.Run, and Main then returns 0.
        ExitThread();
    }
}
