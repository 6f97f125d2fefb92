/*
 * Checks how the started program answers pages by their Origin header and what it writes to the
 * audit log, then drives the tray menu on a running tray panel to open the audit folder and to
 * quit.
 */
using Xunit;

public class StartupTests
{
    [Fact]
    public void Answers_pages_by_their_origin_and_logs_the_start()
    {
        using (var app = new Started("http://localhost:7001 +date\n").Serve("--kiosk-origin http://localhost:7000/ --origin http://localhost:7002"))
        {
            app.Origin = "http://localhost:7000";
            var health = app.Call("GET", "/api/health");
            Assert.Equal(200, health.Status);
            Assert.Equal(true, health.Body["ok"]);
            Assert.Equal(true, health.Body["kiosk"]);
            Assert.Equal("no-store", app.Headers["Cache-Control"]);
            // kiosk.txt's +date counts only with --allow-card-write
            app.Origin = "http://localhost:7001";
            Assert.Equal(true, app.Call("GET", "/api/health").Body["kiosk"]);
            Assert.Equal(false, app.Call("GET", "/api/health").Body["stamp"]);
            app.Origin = "http://localhost:7002";
            Assert.Equal(false, app.Call("GET", "/api/health").Body["kiosk"]);

            // A preflight from an allowed origin gets 204, with that origin echoed and the session
            // header allowed.
            Assert.Equal(204, app.Call("OPTIONS", "/api/transmit").Status);
            Assert.Equal("http://localhost:7002", app.Headers["Access-Control-Allow-Origin"]);
            Assert.Equal("Content-Type, X-Tachy-Session", app.Headers["Access-Control-Allow-Headers"]);
            // A malformed JSON body comes back as error INTERNAL.
            Assert.Equal("INTERNAL", app.Post("/api/authorize", "{not json").Body["error"]);

            app.Origin = "http://evil.example";
            var refused = app.Call("GET", "/api/health");
            // An origin in no list gets 403 ORIGIN and no CORS header.
            Assert.Equal(403, refused.Status);
            Assert.Equal("ORIGIN", refused.Body["error"]);
            Assert.Null(app.Headers["Access-Control-Allow-Origin"]);

            Assert.Contains("DÉMARRAGE port=", app.Audit);
            Assert.Contains("MODE KIOSQUE origines=", app.Audit);
            Assert.Contains("http://localhost:7000", app.Audit);
            Assert.Contains("http://localhost:7001", app.Audit);
            // No date-write line is logged, as --allow-card-write is absent.
            Assert.DoesNotContain("ÉCRITURE-DATE", app.Audit);
        }
    }

    [Fact]
    public void Tray_menu_opens_the_audit_folder_and_quits_with_code_0()
    {
        // trayer gives the icon a tray to dock in; finally kills it whatever the outcome.
        var tray = System.Diagnostics.Process.Start("trayer", "--edge top --align right --widthtype pixel --width 40 --heighttype pixel --height 24");
        try
        {
            using (var app = new Started().Serve("--kiosk-origin http://localhost:7000"))
            {
                string panel = Started.Window("^panel$");
                // right-clicks the docked icon until its menu (an unnamed top-level window beside the root) shows
                bool Shown() => Started.X("search --onlyvisible --maxdepth 1 --name \"^$\"").Split('\n').Length > 1;
                void Menu(string keys)
                {
                    Started.Until(() =>
                    {
                        Started.X("mousemove --window " + panel + " 28 12 click 3");
                        try { Started.Until(Shown, 5); return true; } catch (System.TimeoutException) { return false; }
                    }, 45);
                    Started.X("key " + keys);
                }
                // Down Down Return picks the entry that opens the audit folder, whose command line
                // arrives on the program's standard output.
                Menu("Down Down Return");
                var line = app.Process.StandardOutput.ReadLineAsync();
                Assert.True(line.Wait(15000));
                Assert.Equal("explorer.exe " + app.AuditDir, line.Result);

                app.Origin = "http://localhost:7000";
                // A session is open before quitting, so Quit must end it, which the audit records
                // as interrompue.
                app.Authorize();
                Menu("Up Return");
                Assert.True(app.Process.WaitForExit(15000));
                Assert.Equal(0, app.Process.ExitCode);
                Assert.Contains("interrompue apdus=0 écritures=0 : LorneVel a été fermé.", app.Audit);
                Assert.Contains("ARRÊT", app.Audit);
            }
        }
        finally { tray.Kill(); }
    }
}
