/*
 * Writes the call log as a semicolon-separated UTF-8 file with a BOM and one row per call. Header
 * labels and text values pass through Loc.T, and free-text cells are defused and quoted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Softphone;

public static class CallCsv
{
    public static void Export(string path, IEnumerable<CallRecord> calls, Func<string, string> contactName)
    {
        var header = string.Join(";", new[] { "Tarih", "Saat", "Yön", "Numara", "Kişi", "Hat", "Süre (sn)", "Durum" }.Select(Loc.T));
        var lines = new List<string> { header };
        // When a call has no info text, a call with a positive duration gets a fixed status label
        // and any other call gets an empty one.
        lines.AddRange(calls.Select(c => string.Join(";",
            c.Started.ToString("dd.MM.yyyy"),
            c.Started.ToString("HH:mm:ss"),
            Escape(Loc.T(c.Direction)),
            TextCell(c.Number),
            Escape(contactName(c.Number)),
            Escape(PhoneNumber.Extension(c.Line)),
            c.Seconds.ToString(CultureInfo.InvariantCulture),
            Escape(Loc.T(c.Info.Length > 0 ? c.Info : c.Seconds > 0 ? "Görüşüldü" : "")))));
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
    }

    // Wraps the number as a text formula so a spreadsheet keeps the plus sign and leading zeros.
    private static string TextCell(string value) =>
        "=\"" + new string(value.Where(c => char.IsAsciiDigit(c) || c is '+' or '*' or '#').ToArray()) + "\"";

    /// <summary>
    /// Only semicolons, quotes and newlines trigger quoting here, because commas are not the
    /// separator in this file.
    /// </summary>
    private static string Escape(string value)
    {
        value = ContactCsv.Defuse(value);
        return value.IndexOfAny([';', '"', '\n']) < 0 ? value : $"\"{value.Replace("\"", "\"\"")}\"";
    }
}
