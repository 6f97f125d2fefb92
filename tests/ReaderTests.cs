/*
 * Checks reader discovery from outside the program: a running server's /api/status list follows
 * the reader folders as they are added, marked unresponsive or removed. The --selftest run reports
 * each reader and exits 0 only when a card gives its ATR. SelfTest runs a second copy of the
 * program without a server and reads back the report file that copy writes.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class ReaderTests
{
    [Fact]
    public void Status_lists_each_reader_with_its_card_state()
    {
        // No origin option is given and Origin stays null, so the status requests carry no Origin
        // header.
        using (var app = new Started().Serve(""))
        {
            app.Reader("Lecteur A", "3B9F9681");
            app.Reader("Lecteur B", "3B00");
            // A file named mute in a reader folder makes its card give no answer, which status
            // reports as unresponsive.
            File.WriteAllText(Path.Combine(app.Readers, "Lecteur B", "mute"), "");
            ArrayList readers = null;
            // Readers show up only once the program notices the folders, so the list is fetched
            // again until both are there.
            Started.Until(() => (readers = (ArrayList)app.Call("GET", "/api/status").Body["readers"]).Count == 2);
            var a = (Dictionary<string, object>)readers[0];
            var b = (Dictionary<string, object>)readers[1];
            Assert.Equal("Lecteur A", a["name"]);
            Assert.Equal(true, a["cardPresent"]);
            Assert.Equal(false, a["unresponsive"]);
            Assert.Equal("00000022", a["raw"]);
            Assert.Equal(true, b["unresponsive"]);

            // Emptying the readers folder must bring the reported list back to zero readers.
            Directory.Delete(app.Readers, true);
            Directory.CreateDirectory(app.Readers);
            Started.Until(() => ((ArrayList)app.Call("GET", "/api/status").Body["readers"]).Count == 0);
        }
    }

    static (int Code, string Report) SelfTest(Started app)
    {
        string report = Path.Combine(app.Dir, "report.txt");
        var p = app.Run("--selftest " + report);
        // The report file is rewritten on every run, so each call reads only that run's result.
        p.WaitForExit();
        return (p.ExitCode, File.ReadAllText(report));
    }

    [Fact]
    public void Selftest_reports_the_reader_and_the_ATR()
    {
        using (var app = new Started())
        {
            app.Reader("Lecteur A", "3B9F9681");
            var r = SelfTest(app);
            Assert.Equal(0, r.Code);
            Assert.Contains("Lecteur A : carte présente", r.Report);
            Assert.Contains("ATR 3B9F9681, protocole 2", r.Report);
        }
    }

    [Fact]
    public void Selftest_fails_without_reader_card_or_answer()
    {
        using (var app = new Started())
        {
            var r = SelfTest(app);
            Assert.Equal(1, r.Code);
            Assert.Contains("Aucun lecteur détecté.", r.Report);
            app.Reader("Lecteur A", null);
            r = SelfTest(app);
            Assert.Equal(1, r.Code);
            Assert.Contains("Lecteur A : pas de carte", r.Report);
            Assert.Contains("Aucune carte dans le lecteur.", r.Report);
            app.Reader("Lecteur A", "3B00");
            File.WriteAllText(Path.Combine(app.Readers, "Lecteur A", "mute"), "");
            r = SelfTest(app);
            Assert.Equal(1, r.Code);
            Assert.Contains("carte muette", r.Report);
            // The mute card is still present, so the run gets as far as connecting and ends
            // through the PC/SC error with exit code 1.
            Assert.Contains("SCardConnect a échoué : 0x80100066", r.Report);
        }
    }
}
