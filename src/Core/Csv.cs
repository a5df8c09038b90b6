/*
 * Exports a header and rows as a semicolon-separated UTF-8 file with a byte order mark, at a path
 * chosen in a save dialog; returns that path, or null when the dialog is cancelled.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace Metla.Core;

static class Csv
{
    /// <summary>Диалог сохранения и запись CSV. Значения дополнительно защищены от CSV-инъекции (= + - @ в начале).</summary>
    public static string? Save(Window? owner, string defaultName, IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows)
    {
        var d = new SaveFileDialog { FileName = defaultName, DefaultExt = ".csv", Filter = "Таблица CSV (*.csv)|*.csv", InitialDirectory = Dirs.Documents };
        if (d.ShowDialog(owner) != true) return null;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", header.Select(Cell)));
        foreach (var row in rows) sb.AppendLine(string.Join(";", row.Select(Cell)));
        File.WriteAllText(d.FileName, sb.ToString(), new UTF8Encoding(true)); // с BOM — Excel открывает кириллицу правильно
        return d.FileName;
    }

    private static string Cell(string v)
    {
        // A null cell is written as empty.
        v ??= "";
        // A leading =, +, - or @ gets an apostrophe before quoting applies, e.g. -5;x becomes
        // '-5;x wrapped in double quotes.
        if (v.Length > 0 && "=+-@".Contains(v[0])) v = "'" + v;
        return v.Contains(';') || v.Contains('"') || v.Contains('\n') ? '"' + v.Replace("\"", "\"\"") + '"' : v;
    }
}
