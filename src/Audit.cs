/*
 * Audit log: one time-stamped line per event, appended to a file in the audit folder under the
 * user's local application data. Callers on any thread may log at once; a failure to write is
 * swallowed so that it never reaches a card request.
 */
using System;
using System.IO;

internal static class Audit
{
    public static readonly string Directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneVel", "audit");
    static readonly object sync = new object();

    public static void Log(string line)
    {
        try
        {
            lock (sync)
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(Directory, "audit.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
        }
        catch (Exception) { }
    }
}
