/*
 * --selftest REPORT: checks the readers and the card without server, mutex or window. The program
 * is a WinExe, so the result goes to the report file and the exit code: 0 when a card answered
 * with its ATR, 1 when there is no reader or no card, or on a PC/SC error.
 */
using System.IO;
using System.Text;

internal static class SelfTest
{
    public static int Run(string reportPath)
    {
        var report = new StringBuilder().AppendLine("LorneVel — autotest");
        int result = 1;
        try
        {
            ReaderWatcher.Latest = ReaderWatcher.Snapshot();
            foreach (ReaderInfo r in ReaderWatcher.Latest)
                report.AppendLine("Lecteur " + r.Name + " : " + (r.CardPresent ? "carte présente" : "pas de carte")
                    + (r.Unresponsive ? ", carte muette" : "") + (r.InUse ? ", en cours d'utilisation" : ""));
            ReaderInfo reader = ReaderWatcher.Pick();
            if (reader == null) report.AppendLine("Aucun lecteur détecté.");
            else if (!reader.CardPresent) report.AppendLine("Aucune carte dans le lecteur.");
            else
            {
                int protocol;
                string atr = PcSc.Connect(reader.Name, out protocol);
                PcSc.Disconnect();
                report.AppendLine("Carte lue dans " + reader.Name + " : ATR " + atr + ", protocole " + protocol);
                result = 0;
            }
        }
        catch (PcScException e) { report.AppendLine("Erreur PC/SC : " + e.Message); }
        File.WriteAllText(reportPath, report.ToString());
        return result;
    }
}
