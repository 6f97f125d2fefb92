/*
 * Converts bytes to uppercase hex and back, the form in which APDUs, responses and ATRs travel
 * over HTTP.
 */
using System;
using System.Text;

internal static class Hex
{
    public static string To(byte[] b, int n)
    {
        var sb = new StringBuilder(n * 2);
        for (int i = 0; i < n; i++) sb.Append(b[i].ToString("X2"));
        return sb.ToString();
    }
    public static byte[] From(string s)
    {
        // Spaces are ignored and null counts as empty, so "00 A4" gives two bytes. An odd length
        // throws.
        s = (s ?? "").Replace(" ", "");
        if (s.Length % 2 != 0) throw new ArgumentException("hex invalide");
        var b = new byte[s.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return b;
    }
}
