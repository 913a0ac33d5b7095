using System.Globalization;

namespace PrivaVo.Core;

/// <summary>Как показывать размеры и даты.</summary>
public static class Format
{
    /// <summary>Размеры точным числом байт (группами по три цифры) вместо КБ, МБ, ГБ; единицу добавляет вызывающий.</summary>
    public static bool ExactBytes { get; set; }

    static readonly string[] Units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];

    public static string Size(long bytes)
    {
        if (ExactBytes) return Grouped(bytes);
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
        string number = unit == 0 || value >= 10 ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture)
                                                 : value.ToString("0.#", CultureInfo.InvariantCulture);
        return number + " " + Lang.T(Units[unit]);
    }

    /// <summary>«1 234 567»: число с пробелом между тройками цифр.</summary>
    static string Grouped(long bytes) => bytes.ToString("#,0", new NumberFormatInfo { NumberGroupSeparator = " " });

    public static string Date(DateTime when) => when.ToString("dd.MM.yyyy HH:mm");
}
