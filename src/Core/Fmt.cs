/*
 * Turns sizes, dates and counts into the short Russian text the pages show. Size uses binary
 * units with one decimal below 10 of a unit; Plural picks the word form for a number.
 */
using System.Globalization;

namespace Metla.Core;

public static class Fmt
{
    static readonly string[] Units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static string Size(long bytes)
    {
        double v = Math.Abs((double)bytes);
        int u = 0;
        while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        if (bytes < 0) v = -v;
        return (u == 0 || Math.Abs(v) >= 10 ? v.ToString("0", Ru) : v.ToString("0.0", Ru)) + " " + Units[u];
    }

    /// <summary>Полночь означает дату без времени.</summary>
    public static string Date(DateTime d) => d == default ? "—" : d.ToString(d.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", Ru);

    public static string Date(DateTime? d) => d is { } v ? Date(v) : "—";

    /// <summary>Число с разделением разрядов: 12 345.</summary>
    public static string Count(long n) => n.ToString("#,0", Ru);

    /// <summary>Форма слова для числа: 1 файл, 2 файла, 5 файлов.</summary>
    public static string Plural(long n, string one, string few, string many)
    {
        long m = Math.Abs(n) % 100;
        if (m is >= 11 and <= 14) return many;
        return (m % 10) switch { 1 => one, 2 or 3 or 4 => few, _ => many };
    }

    public static string DaysAgo(int? days) => days switch
    {
        null => "нет данных",
        0 => "сегодня",
        int n => $"{n} {Plural(n, "день", "дня", "дней")} назад",
    };
}
