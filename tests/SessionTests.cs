/*
 * Drives card sessions through the HTTP routes the way a page does (authorize, connect, transmit
 * APDUs, report progress, end) and checks the status codes, the card files and the audit lines
 * each step leaves. Card builds a reader whose card holds files 0501 and 050E, and Authorized
 * starts the program with a kiosk origin so no question is asked. The other tests cover the APDU
 * filter and the date write, token and origin rules, card errors, the question outside kiosk mode,
 * the Interrompre button and the 60 s watchdog.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class SessionTests
{
    /// <summary>
    /// SelectDf selects with P1 04, not by file id, so it clears the selected file; Stamp is the
    /// 9-byte update carrying 4 data bytes, 6A1B2C3D, the only shape the filter takes as the date
    /// write.
    /// </summary>
    const string Kiosk = "http://localhost:7000", SelectDf = "00A4040C06FF544143484F", Stamp = "00D60000046A1B2C3D";

    /// A reader holding a tachograph card with EF 0501 and EF Card_Download (050E), once the program sees it.
    static void Card(Started app)
    {
        app.Origin = Kiosk;
        app.Reader("Lecteur", "3B9F9681", "FF544143484F/0501=0102030405", "FF544143484F/050E=00000000");
        // Connecting before the program sees the card would give NO_CARD, so this waits for status
        // to report it.
        Started.Until(() => app.Status().Contains("\"cardPresent\":true"));
    }

    /// The program started with a kiosk origin, and a session authorized for it.
    static Started Authorized(string args = "")
    {
        var app = new Started().Serve("--kiosk-origin " + Kiosk + " " + args);
        app.Origin = Kiosk;
        app.Authorize();
        return app;
    }

    [Fact]
    public void Card_session_reads_a_file_and_ends()
    {
        using (var app = Authorized())
        {
            Card(app);
            var connect = app.Post("/api/connect");
            Assert.Equal(200, connect.Status);
            Assert.Equal("Lecteur", connect.Body["reader"]);
            Assert.Equal("3B9F9681", connect.Body["atr"]);
            Assert.Equal(2, connect.Body["protocol"]);
            Assert.Equal("9000", app.Transmit(SelectDf));
            // A SELECT with P1 02 and two id bytes records 0501 as the selected file.
            Assert.Equal("9000", app.Transmit("00A4020C020501"));
            Assert.Equal("01020304059000", app.Transmit("00B0000005"));
            Assert.Equal("200", app.Ask("/api/session/progress", "{\"total\":10,\"done\":4,\"label\":\"Activites\"}"));
            Started.Window("^4 / 10 .* Activites$");
            Assert.Equal("200", app.Ask("/api/disconnect"));
            // After disconnect the session still exists but has no card link, so transmit gets 409
            // rather than 401.
            Assert.Equal("409 NOT_CONNECTED", app.Transmit("00B0000005"));
            Assert.Equal("200", app.Ask("/api/session/end", "{\"outcome\":\"done\"}"));
            // Only the three APDUs sent while connected are counted; the refused transmit after
            // disconnect is not.
            Assert.Contains("terminée apdus=3 écritures=0 : Lecture terminée.", app.Audit);
            // Ending the session closes its window, so the Interrompre button goes away.
            Started.Until(() => Started.X("search --name \"^Interrompre$\"") == "");
            Assert.Equal("401 NO_SESSION", app.Ask("/api/disconnect"));
        }
    }

    [Fact]
    public void Date_write_updates_Card_Download_and_is_logged()
    {
        using (var app = new Started(Kiosk + " +date\n").Serve("--allow-card-write"))
        {
            Card(app);
            // The grant needs both +date for this origin in kiosk.txt and --allow-card-write.
            Assert.Equal(true, app.Authorize("{\"wantStamp\":true}")["stamp"]);
            Assert.Equal("200", app.Ask("/api/connect"));
            Assert.Equal("9000", app.Transmit(SelectDf));
            // The write is refused while no file is selected by id, as SelectDf left none.
            Assert.Equal("403 APDU_REFUSED", app.Transmit(Stamp));
            Assert.Equal("9000", app.Transmit("00A4020C02050E"));
            Assert.Equal("9000", app.Transmit(Stamp));
            // The 4 data bytes land in the card's 050E file.
            Assert.Equal(Started.Bytes("6A1B2C3D"), File.ReadAllBytes(Path.Combine(app.Readers, "Lecteur", "FF544143484F", "050E")));
            Assert.Contains("ÉCRITURE  date de dernier téléchargement app=" + Kiosk + " valeur=6A1B2C3D réponse=9000", app.Audit);
            // any other SELECT forgets 050E
            Assert.Equal("9000", app.Transmit(SelectDf));
            Assert.Equal("403 APDU_REFUSED", app.Transmit(Stamp));
            Assert.Equal("200", app.Ask("/api/session/end", "{\"outcome\":\"stopped\"}"));
            // The count of 4 is SelectDf, the 050E select, the write and the second SelectDf; the
            // two refused writes are not counted.
            Assert.Contains("interrompue apdus=4 écritures=1 : Lecture interrompue par l'application.", app.Audit);
        }
    }

    [Fact]
    public void Apdu_filter_lets_only_the_download_commands_through()
    {
        using (var app = new Started(Kiosk + "\n").Serve("--allow-card-write"))
        {
            Card(app);
            // kiosk.txt lists this origin without +date, so the write is not granted even with
            // --allow-card-write.
            Assert.Equal(false, app.Authorize("{\"wantStamp\":true}")["stamp"]);
            Assert.Equal("200", app.Ask("/api/connect"));
            Assert.Equal("9000", app.Transmit(SelectDf));
            Assert.Equal("9000", app.Transmit("00A4020C02050E"));
            Assert.Equal("403 APDU_REFUSED", app.Transmit(Stamp));
            // 00200000 has an instruction outside the list; 00A4 is shorter than the 4 header
            // bytes the filter needs.
            Assert.Equal("403 APDU_REFUSED", app.Transmit("00200000"));
            Assert.Equal("403 APDU_REFUSED", app.Transmit("00A4"));
            // These three pass the filter, so the 6D00 is the card's own answer.
            Assert.Equal("6D00", app.Transmit("802A9000"));
            Assert.Equal("6D00", app.Transmit("002A9E9A"));
            Assert.Equal("6D00", app.Transmit("00C00000"));
        }
    }

    [Fact]
    public void Session_rules_and_card_errors()
    {
        // The second kiosk origin lets requests from 7003 past the origin check, so the 401 below
        // comes from the session's origin test.
        using (var app = Authorized("--kiosk-origin http://localhost:7003"))
        {
            string token = app.Token;
            Assert.Equal("409 BUSY", app.Ask("/api/authorize"));
            // The token with its first two characters replaced must not match the session.
            app.Token = "00" + token.Substring(2);
            Assert.Equal("401 NO_SESSION", app.Ask("/api/disconnect"));
            app.Token = token;
            app.Origin = "http://localhost:7003";
            Assert.Equal("401 NO_SESSION", app.Ask("/api/disconnect"));
            app.Origin = Kiosk;

            Assert.Equal("409 NO_READER", app.Ask("/api/connect"));
            app.Reader("Lecteur", null);
            Started.Until(() => app.Status().Contains("Lecteur"));
            Assert.Equal("409 NO_CARD", app.Ask("/api/connect"));
            // Transmit before connecting gives NOT_CONNECTED; a body with no apdu field gives
            // BAD_REQUEST.
            Assert.Equal("409 NOT_CONNECTED", app.Transmit("00B00000"));
            Assert.Equal("400 BAD_REQUEST", app.Ask("/api/transmit"));
            File.WriteAllText(Path.Combine(app.Readers, "Lecteur", "mute"), "");
            Card(app);
            var mute = app.Post("/api/connect");
            Assert.Equal(502, mute.Status);
            Assert.Equal("UNRESPONSIVE_CARD", mute.Body["error"]);
            Assert.Equal("80100066", mute.Body["pcsc"]);
            // a later reader with a good card is picked before the mute one
            app.Reader("Lecteur B", "3B00");
            Started.Until(() => app.Status().Contains("\"name\":\"Lecteur B\",\"cardPresent\":true"));
            Assert.Equal("Lecteur B", app.Post("/api/connect").Body["reader"]);
            // Removing the atr file takes the card out while connected, so transmit fails with 409
            // and the PC/SC code.
            File.Delete(Path.Combine(app.Readers, "Lecteur B", "atr"));
            var removed = app.Post("/api/transmit", "{\"apdu\":\"00B00000\"}");
            Assert.Equal(409, removed.Status);
            Assert.Equal("80100069", removed.Body["pcsc"]);

            // total is kept within 0-1000 and done within 0-total; the label loses control characters and is cut at 60
            app.Post("/api/session/progress", "{\"total\":5000,\"done\":7,\"label\":\"A\\u0007" + new string('b', 70) + "\"}");
            Started.Window("^7 / 1000 .* Ab{59}$");
            app.Post("/api/session/progress", "{\"total\":10,\"done\":-3}");
            Started.Window("^0 / 10$");
        }
    }

    [Fact]
    public void Outside_kiosk_mode_the_user_is_asked_first()
    {
        using (var app = new Started().Serve("--origin http://localhost:7002"))
        {
            app.Origin = "http://localhost:7002";
            string Answer(string button)
            {
                // Authorize waits until the question is answered, so it runs on another task while
                // Press clicks the button.
                var asked = Task.Run(() => app.Ask("/api/authorize"));
                Started.Press(button);
                return asked.Result;
            }
            Assert.Equal("403 REFUSED", Answer("No"));
            Assert.Contains("REFUS  lecture refusée par l'utilisateur app=http://localhost:7002", app.Audit);
            Assert.Equal("200", Answer("Yes"));
            Assert.Contains("SESSION  début app=http://localhost:7002", app.Audit);
        }
    }

    [Fact]
    public void Interrompre_ends_the_session_and_the_page_gets_401()
    {
        using (var app = Authorized())
        {
            Started.Press("Interrompre");
            Started.Until(() => app.Ask("/api/disconnect") == "401 NO_SESSION");
            Assert.Contains("interrompue apdus=0 écritures=0 : Lecture interrompue depuis la fenêtre.", app.Audit);
        }
    }

    [Fact]
    public void Watchdog_ends_a_session_silent_for_60_s()
    {
        using (var app = Authorized())
        {
            // At 55 s the session still stands; the watchdog, ticking every 500 ms, must end it
            // within the next 15 s of polling.
            Thread.Sleep(55000);
            Assert.Equal("200", app.Ask("/api/disconnect"));
            Started.Until(() => app.Ask("/api/disconnect") == "401 NO_SESSION");
            Assert.Contains("interrompue apdus=0 écritures=0 : Lecture abandonnée : aucune commande depuis 60 s.", app.Audit);
        }
    }
}
