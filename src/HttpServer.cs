/*
 * Runs the local HTTP interface on the loopback address and hands each request to a pool thread.
 * Every request first passes a Host check and an origin allow-list, then is routed by method and
 * path. Health, status and authorize are open routes; all others need a session token that Broker
 * validates. Card routes take Broker.Gate and recheck that the session is still current before
 * touching the single shared PC/SC connection. Reply adds CORS headers only for allowed origins
 * and always disables caching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal class HttpServer
{
    private readonly HashSet<string> allowedOrigins;
    private readonly HashSet<string> kioskOrigins;
    /// <summary>
    /// Origins whose pages may ask to write the last-download date. Program empties this set unless
    /// card writing is enabled.
    /// </summary>
    private readonly HashSet<string> kioskStampOrigins;
    private readonly int port;
    private readonly HttpListener listener = new HttpListener();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public HttpServer(int port, HashSet<string> allowedOrigins, HashSet<string> kioskOrigins, HashSet<string> kioskStampOrigins)
    {
        this.port = port;
        this.allowedOrigins = allowedOrigins;
        this.kioskOrigins = kioskOrigins;
        this.kioskStampOrigins = kioskStampOrigins;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public void Start()
    {
        listener.Start();
        var t = new Thread(Loop);
        t.IsBackground = true;
        t.Start();
    }

    public void Stop()
    {
        try { listener.Stop(); }
        catch (Exception) { }
    }

    private void Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            // GetContext throws once Stop closes the listener, and that ends the loop.
            try { c = listener.GetContext(); }
            catch (Exception) { break; }
            // Handlers run on pool threads and may run at the same time, so shared card state is
            // touched only under Broker.Gate.
            ThreadPool.QueueUserWorkItem(_ => Handle(c));
        }
    }

    private void Handle(HttpListenerContext c)
    {
        try
        {
            var req = c.Request;
            // Only the host name is compared, ignoring the port. A request that reached the
            // loopback port under any other host name gets 403.
            string host = (req.Headers["Host"] ?? "").Split(new char[] { ':' })[0];
            if (host != "127.0.0.1" && host != "localhost")
            {
                Reply(c, 403, Broker.Error("HOST", "Host refusé"), null);
                return;
            }
            string origin = req.Headers["Origin"];
            // A request with no Origin header is let through. A request that has one must match
            // the allow-list, which Program builds case-insensitive.
            if (origin != null && !allowedOrigins.Contains(origin))
            {
                Reply(c, 403, Broker.Error("ORIGIN", "Origine refusée : " + origin), null);
                return;
            }
            if (req.HttpMethod == "OPTIONS")
            {
                // Preflight requests get an empty 204. Reply adds the CORS headers only when an
                // allowed origin was given.
                Reply(c, 204, null, origin);
                return;
            }
            var body = new Dictionary<string, object>();
            if (req.HttpMethod == "POST")
            {
                string text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                // An empty body stays an empty dictionary. Invalid JSON throws and becomes a 500
                // carrying the parser message.
                if (text.Length > 0) body = json.Deserialize<Dictionary<string, object>>(text);
            }
            int status = 200;
            Dictionary<string, object> payload;
            // The routing key joins method and path, for example "POST /api/transmit". The query
            // string is not part of AbsolutePath.
            string key = req.HttpMethod + " " + req.Url.AbsolutePath;
            switch (key)
            {
                case "GET /api/health":
                    payload = new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "app", "LorneVel" },
                        { "version", 4 },
                        { "kiosk", origin != null && kioskOrigins.Contains(origin) },
                        { "stamp", origin != null && kioskStampOrigins.Contains(origin) }
                    };
                    break;
                case "GET /api/status":
                    payload = Status();
                    break;
                case "POST /api/authorize":
                    // A missing origin is passed as an empty string. wantStamp counts only when
                    // the key is present and converts to true.
                    payload = Broker.Authorize(origin ?? "",
                        origin != null && kioskOrigins.Contains(origin),
                        body.ContainsKey("wantStamp") && Convert.ToBoolean(body["wantStamp"]),
                        origin != null && kioskStampOrigins.Contains(origin),
                        out status);
                    break;
                default:
                    // Every other path, known or not, needs a valid session first, so an unknown
                    // path without a token gets 401, not 404.
                    payload = Protected(key, body, req.Headers["X-Tachy-Session"], origin, out status);
                    break;
            }
            Reply(c, status, payload, origin);
        }
        catch (Exception e)
        {
            // Writing the 500 reply can fail too, for instance when the client has gone, so that
            // second error is swallowed.
            try { Reply(c, 500, Broker.Error("INTERNAL", e.Message), null); }
            catch (Exception) { }
        }
    }

    private Dictionary<string, object> Status()
    {
        var readers = new List<object>();
        foreach (ReaderInfo r in ReaderWatcher.Latest)
        {
            readers.Add(new Dictionary<string, object>
            {
                { "name", r.Name },
                { "cardPresent", r.CardPresent },
                { "unresponsive", r.Unresponsive },
                { "inUse", r.InUse },
                { "raw", r.Raw.ToString("X8") }
            });
        }
        return new Dictionary<string, object> { { "readers", readers } };
    }

    private Dictionary<string, object> Protected(string key, Dictionary<string, object> body, string token, string origin, out int status)
    {
        Session session = Broker.Validate(token, origin);
        if (session == null)
        {
            status = 401;
            return Broker.Error("NO_SESSION", "Lecture non autorisée ou interrompue depuis la fenêtre Windows.");
        }
        status = 200;
        try
        {
            switch (key)
            {
                case "POST /api/connect":
                    lock (Broker.Gate)
                    {
                        // This check is repeated inside the lock because another thread may have
                        // ended the session between Validate and here.
                        if (Broker.Current != session)
                        {
                            status = 401;
                            return Broker.Error("NO_SESSION", "Lecture interrompue.");
                        }
                        // The snapshot can be up to about 400 ms old, so a card just inserted or
                        // removed may not show yet; the Connect call then reports the real state.
                        ReaderInfo reader = ReaderWatcher.Pick();
                        if (reader == null)
                        {
                            status = 409;
                            return Broker.Error("NO_READER", "Aucun lecteur détecté.");
                        }
                        if (!reader.CardPresent)
                        {
                            status = 409;
                            return Broker.Error("NO_CARD", "Aucune carte dans le lecteur.");
                        }
                        int protocol;
                        // Connect first drops any earlier card connection, so a second connect
                        // replaces the first.
                        string atr = PcSc.Connect(reader.Name, out protocol);
                        session.Connected = true;
                        return new Dictionary<string, object>
                        {
                            { "reader", reader.Name }, { "atr", atr }, { "protocol", protocol }
                        };
                    }
                case "POST /api/transmit":
                    {
                        // A missing apdu key throws KeyNotFoundException, which is answered as
                        // 400. Bad hex throws other exceptions, which reach Handle and become 500.
                        byte[] apdu = Hex.From(Convert.ToString(body["apdu"]));
                        lock (Broker.Gate)
                        {
                            if (Broker.Current != session)
                            {
                                status = 401;
                                return Broker.Error("NO_SESSION", "Lecture interrompue.");
                            }
                            if (!Broker.IsAllowedApdu(apdu, session))
                            {
                                status = 403;
                                return Broker.Error("APDU_REFUSED", "Commande carte non autorisée (lecture seule).");
                            }
                            byte[] resp = PcSc.Transmit(apdu);
                            Broker.Observe(session, apdu, resp);
                            if (Broker.IsStampApdu(apdu))
                            {
                                session.Stamps++;
                                Audit.Log("ÉCRITURE  date de dernier téléchargement app=" + session.App
                                    + " valeur=" + Hex.To(apdu, apdu.Length).Substring(10)
                                    + " réponse=" + Hex.To(resp, resp.Length));
                            }
                            session.Apdus++;
                            session.LastApdu = DateTime.UtcNow;
                            return new Dictionary<string, object> { { "response", Hex.To(resp, resp.Length) } };
                        }
                    }
                case "POST /api/disconnect":
                    lock (Broker.Gate)
                    {
                        if (Broker.Current != session)
                        {
                            status = 401;
                            return Broker.Error("NO_SESSION", "Lecture interrompue.");
                        }
                        PcSc.Disconnect();
                        session.Connected = false;
                    }
                    return new Dictionary<string, object> { { "ok", true } };
                case "POST /api/session/progress":
                    {
                        // total is clamped to 0–1000 and done to 0–total. For example, total 5000
                        // with done 7 gives 1000 and 7, and done -3 gives 0.
                        int total = Math.Max(0, Math.Min(1000, Convert.ToInt32(body["total"])));
                        int done = Math.Max(0, Math.Min(total, Convert.ToInt32(body["done"])));
                        string label = body.ContainsKey("label") ? Convert.ToString(body["label"]) : "";
                        var sb = new StringBuilder();
                        // Control characters are dropped and the label is cut at 60 characters.
                        foreach (char ch in label)
                            if (!char.IsControl(ch) && sb.Length < 60) sb.Append(ch);
                        session.ProgTotal = total;
                        session.ProgDone = done;
                        session.ProgLabel = sb.ToString();
                        return new Dictionary<string, object> { { "ok", true } };
                    }
                case "POST /api/session/end":
                    {
                        // A missing outcome counts as finished. Any value other than "done" is
                        // recorded as interrupted.
                        bool finished = !body.ContainsKey("outcome") || Convert.ToString(body["outcome"]) == "done";
                        Broker.EndSession(session, finished ? "Lecture terminée." : "Lecture interrompue par l'application.", finished);
                        return new Dictionary<string, object> { { "ok", true } };
                    }
                default:
                    status = 404;
                    return Broker.Error("NOT_FOUND", "Route inconnue");
            }
        }
        catch (PcScException e)
        {
            // A missing card or reader is something the user can fix, so it gets 409. Other PC/SC
            // failures get 502, with the raw code in the pcsc field.
            status = e.AppCode == "NO_CARD" || e.AppCode == "NO_READER" ? 409 : 502;
            var err = Broker.Error(e.AppCode, e.Message);
            err["pcsc"] = e.Code.ToString("X8");
            return err;
        }
        catch (InvalidOperationException)
        {
            // PcSc.Transmit throws InvalidOperationException when no card is connected.
            status = 409;
            return Broker.Error("NOT_CONNECTED", "Aucune carte connectée : appelez d'abord /api/connect.");
        }
        catch (KeyNotFoundException)
        {
            status = 400;
            return Broker.Error("BAD_REQUEST", "Paramètre manquant");
        }
    }

    private void Reply(HttpListenerContext c, int status, object payload, string origin)
    {
        var res = c.Response;
        res.StatusCode = status;
        // Only allowed origins get Access-Control-Allow-Origin. Without it, the browser hides the
        // response from the page.
        if (origin != null && allowedOrigins.Contains(origin))
        {
            res.Headers["Access-Control-Allow-Origin"] = origin;
            res.Headers["Vary"] = "Origin";
            res.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            res.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Tachy-Session";
            // Answers the private-network preflight that browsers send before a page calls a
            // loopback address.
            if (c.Request.Headers["Access-Control-Request-Private-Network"] == "true")
                res.Headers["Access-Control-Allow-Private-Network"] = "true";
        }
        res.Headers["Cache-Control"] = "no-store";
        if (payload != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(payload));
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
        }
        // Close ends the response and frees the connection, including when there is no payload, as
        // with 204.
        res.Close();
    }
}
