/*
 * Test helper: LorneVel.exe started under Mono as a user starts it, from its own copy in a
 * temporary folder (kiosk.txt beside it when given), with HOME there so the audit lands there and
 * the winscard stand-in reading the readers folder Readers. Calls the HTTP routes as a page does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // one X display for all

sealed class Started : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "lornevel-" + Guid.NewGuid().ToString("N"));
    public string Readers => Path.Combine(Dir, "readers");
    public string AuditDir => Path.Combine(Dir, ".local", "share", "LorneVel", "audit");
    public string Audit => File.Exists(Path.Combine(AuditDir, "audit.log")) ? File.ReadAllText(Path.Combine(AuditDir, "audit.log")) : "";
    public string Origin, Token;
    public WebHeaderCollection Headers;
    public Process Process;
    int port;

    public Started(string kioskTxt = null)
    {
        Directory.CreateDirectory(Readers);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorneVel.exe"), Path.Combine(Dir, "LorneVel.exe"));
        if (kioskTxt != null) File.WriteAllText(Path.Combine(Dir, "kiosk.txt"), kioskTxt);
    }

    /// Starts the server on a free port and waits for /api/health.
    public Started Serve(string args)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Process = Run("--port " + port + " " + args);
        Until(() => Call("GET", "/api/health").Status == 200);
        return this;
    }

    public Process Run(string args)
    {
        var psi = new ProcessStartInfo("mono", Path.Combine(Dir, "LorneVel.exe") + " " + args)
        { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["HOME"] = Dir;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables["WINSCARD_STUB_DIR"] = Readers;
        psi.EnvironmentVariables["PATH"] = Stubs + ":" + psi.EnvironmentVariables["PATH"];
        return Process.Start(psi);
    }

    /// A reader folder; with an ATR, a card in it, and the card's files as "path=hex".
    public void Reader(string name, string atr, params string[] files)
    {
        Directory.CreateDirectory(Path.Combine(Readers, name));
        if (atr != null) File.WriteAllBytes(Path.Combine(Readers, name, "atr"), Bytes(atr));
        foreach (string f in files)
        {
            string path = Path.Combine(Readers, name, f.Split('=')[0]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Bytes(f.Split('=')[1]));
        }
    }

    public static byte[] Bytes(string hex)
    {
        var b = new byte[hex.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
        return b;
    }

    public (int Status, Dictionary<string, object> Body) Call(string method, string path, string body = null)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
        req.Method = method;
        if (Origin != null) req.Headers["Origin"] = Origin;
        if (Token != null) req.Headers["X-Tachy-Session"] = Token;
        if (method == "POST")
        {
            byte[] data = Encoding.UTF8.GetBytes(body ?? "{}");
            req.ContentType = "application/json";
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        }
        HttpWebResponse res;
        try { res = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        catch (WebException) { return (0, null); }
        using (res)
        {
            Headers = res.Headers;
            string text = new StreamReader(res.GetResponseStream()).ReadToEnd();
            return ((int)res.StatusCode, text.Length > 0 ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) : null);
        }
    }

    public (int Status, Dictionary<string, object> Body) Post(string path, string body = null) => Call("POST", path, body);

    /// The status and the error code of a POST, as "409 NO_CARD".
    public string Ask(string path, string body = null)
    {
        var r = Post(path, body);
        return r.Status + (r.Status == 200 ? "" : " " + r.Body["error"]);
    }

    /// Sends one APDU; the card's response in hex, or the status and error code.
    public string Transmit(string apdu)
    {
        var r = Post("/api/transmit", "{\"apdu\":\"" + apdu + "\"}");
        return r.Status == 200 ? (string)r.Body["response"] : r.Status + " " + r.Body["error"];
    }

    public string Status() => new JavaScriptSerializer().Serialize(Call("GET", "/api/status").Body);

    public Dictionary<string, object> Authorize(string body = "{}")
    {
        var r = Post("/api/authorize", body);
        Assert.Equal(200, r.Status);
        Token = (string)r.Body["token"];
        return r.Body;
    }

    /// Runs xdotool on the test display.
    public static string X(string args)
    {
        var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    /// The id of the first window whose name matches, once one shows.
    public static string Window(string name)
    {
        string id = "";
        Until(() => (id = X("search --onlyvisible --name \"" + name + "\"")).Length > 0);
        return id.Split('\n')[0];
    }

    /// Clicks the button of that name until its window goes.
    public static void Press(string button)
    {
        string id = Window("^" + button + "$");
        Until(() =>
        {
            if (X("search --name \"^" + button + "$\"") == "") return true;
            X("mousemove --window " + id + " 10 10 click 1");
            return false;
        });
    }

    public static void Until(Func<bool> done, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(200))
            if (DateTime.UtcNow > end) throw new TimeoutException();
    }

    public void Dispose()
    {
        if (Process != null && !Process.HasExited) { Process.Kill(); Process.WaitForExit(); }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
