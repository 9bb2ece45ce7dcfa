/*
 * Reads and writes contact lists as delimited text. Import decodes the file, splits each line
 * using a separator guessed for that line plus quote handling, and appends only rows whose
 * PhoneNumber.Key is new to the caller's list. Export writes a semicolon-separated UTF-8 file with
 * a BOM, and each cell goes through Defuse and quoting so a spreadsheet shows it as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Softphone;

public static class ContactCsv
{
    private static string[] ReadLines(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string text;
        try
        {
            // The throwing decoder raises on any invalid UTF-8 sequence, and that is what selects
            // the fallback; a lenient decoder would put replacement characters in instead.
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // GetEncoding(1254) fails on .NET unless the code-pages provider is registered first.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = Encoding.GetEncoding(1254).GetString(bytes);
        }

        // GetString keeps a leading byte-order mark, so it is trimmed here. Empty lines stay in
        // the result, and Import counts them as skipped.
        return text.TrimStart('\uFEFF').Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
    }

    public static (int imported, int skipped) Import(string path, List<Contact> contacts)
    {
        // Seeding the set with the existing numbers catches duplicates both against the current
        // list and between rows of the same file.
        var known = new HashSet<string>(contacts.Select(c => PhoneNumber.Key(c.Number)));
        var imported = 0;
        var skipped = 0;
        foreach (var line in ReadLines(path))
        {
            var fields = Split(line);
            // A row needs at least two fields and at least three digits in the second one. The
            // header row that Export writes has no digits in its number column, so re-importing an
            // exported file counts it as one skipped row.
            if (fields.Count < 2 || Digits(fields[1]).Length < 3)
            {
                skipped++;
                continue;
            }

            var key = PhoneNumber.Key(fields[1]);
            if (!known.Add(key))
            {
                skipped++;
                continue;
            }

            contacts.Add(new Contact
            {
                Name = fields[0].Length > 0 ? fields[0] : fields[1],
                Number = fields[1],
            });
            imported++;
        }

        return (imported, skipped);
    }

    public static void Export(string path, IEnumerable<Contact> contacts)
    {
        var lines = new List<string> { "Ad;Numara" };
        lines.AddRange(contacts.Select(c => $"{Escape(c.Name)};{Escape(c.Number)}"));
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
    }

    private static List<string> Split(string line)
    {
        // The separator is chosen per line: a semicolon outside quotes wins, then a tab, else a
        // comma. For "Doe; Jo";0532 the first semicolon is quoted and the second is not, which
        // gives the fields Doe; Jo and 0532.
        var separator = OccursOutsideQuotes(line, ';') ? ';' : OccursOutsideQuotes(line, '\t') ? '\t' : ',';
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote stands for one literal quote character.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                    continue;
                }

                if (c == '"')
                {
                    quoted = false;
                    continue;
                }

                current.Append(c);
                continue;
            }

            if (c == '"')
            {
                quoted = true;
                continue;
            }

            if (c == separator)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        fields.Add(current.ToString().Trim());
        return fields;
    }

    private static bool OccursOutsideQuotes(string line, char separator)
    {
        var quoted = false;
        foreach (var c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (c == separator && !quoted)
            {
                return true;
            }
        }

        return false;
    }

    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());

    private static string Escape(string value)
    {
        value = Defuse(value);
        // Defuse runs before quoting, so any added apostrophe ends up inside the quotes. For
        // example, a"b becomes "a""b".
        return value.IndexOfAny([';', ',', '"', '\n']) < 0 ? value : $"\"{value.Replace("\"", "\"\"")}\"";
    }

    // Prefixes a quote to values a spreadsheet would read as a formula; a plain signed
    // number is left as it is.
    internal static string Defuse(string value) =>
        value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r' &&
        (value[0] != '+' && value[0] != '-' ||
         !value.Skip(1).All(c => char.IsDigit(c) || c is ' ' or '(' or ')' or '-'))
            ? "'" + value
            : value;
}
