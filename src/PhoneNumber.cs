/*
 * Normalizes phone numbers into two forms. International gives a +90-prefixed form for sending.
 * Normalize gives a domestic form, which Key and Same use for comparison. Extension takes the line
 * user name after its first three characters, and ExtensionForSms joins that extension with the
 * outbound number.
 */
using System.Linq;

namespace Softphone;

/// <summary>
/// Telefon numaralarını karşılaştırmak ve göndermek için biçimlendirir; dahili numarayı çıkarır.
/// </summary>
public static class PhoneNumber
{
    /// <summary>Hat kullanıcı adının ilk üç karakterinden sonrası, yani dahili numara.</summary>
    public static string Extension(string user) => user.Length > 3 ? user[3..] : user;

    /// <summary>
    /// Giden SMS'te gönderici bilgisi: varsa uluslararası hat numarası ve dahili.
    /// </summary>
    public static string ExtensionForSms(string outbound, string user)
    {
        // If the outbound number has no digits, International returns an empty string and only the
        // extension is sent. For example, outbound "0212 555 00 00" with user "abc105" gives
        // "+902125550000,105".
        var international = International(outbound);
        return international is { Length: > 0 } ? international + "," + Extension(user) : Extension(user);
    }

    /// <summary>
    /// Numarayı +90'lı uluslararası biçime çevirir; tanınmazsa kırpılmış hâlini verir.
    /// </summary>
    public static string International(string number)
    {
        var trim = number.Trim();
        var digits = new string(trim.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return "";
        // Examples: "0539 123 45 67", "905391234567" and "5391234567" all become "+905391234567".
        // Any other digit string keeps just its digits after a leading +, or is returned trimmed
        // with its separators still in it.
        if (digits.Length == 11 && digits[0] == '0')
            return "+90" + digits[1..];
        if (digits.Length == 12 && digits.StartsWith("90"))
            return "+" + digits;
        if (digits.Length == 10 && digits[0] != '0')
            return "+90" + digits;
        return trim.StartsWith('+') ? "+" + digits : trim;
    }

    /// <summary>
    /// Karşılaştırma anahtarı. 0539…, +90539… ve 539… tek anahtara iniyor.
    /// </summary>
    public static string Key(string input) => Normalize(input);

    /// <summary>
    /// An empty key never matches, so two numbers without any digits are not treated as the same
    /// party.
    /// </summary>
    public static bool Same(string a, string b) => Key(a).Length > 0 && Key(a) == Key(b);

    /// <summary>
    /// Numarayı yurtiçi biçime indirir; yıldız veya kare içeren kodları olduğu gibi bırakır.
    /// </summary>
    public static string Normalize(string input)
    {
        var trim = input.Trim();
        var plus = trim.StartsWith('+');
        var digits = new string(trim.Where(c => char.IsDigit(c) || c is '#' or '*').ToArray());
        // Codes containing * or # skip all prefix handling and keep only their digits and symbols,
        // so "*21#" stays "*21#".
        if (digits.Length == 0 || digits.Contains('*') || digits.Contains('#'))
            return digits;
        // A leading + is taken as international: "+90 539 123 45 67" becomes "05391234567", while
        // any other country gets 00, so "+44 1234" becomes "00441234".
        if (plus)
            return digits.StartsWith("90") && digits.Length == 12 ? "0" + digits[2..] : "00" + digits;
        if (digits.StartsWith("0090") && digits.Length == 14)
            return "0" + digits[4..];
        // Without a +, a 12-digit number starting with 90, or a bare 10-digit number, is made
        // domestic only when its leading national digit is in the listed set; "5391234567" becomes
        // "05391234567".
        if (digits.StartsWith("90") && digits.Length == 12 && "2345589".Contains(digits[2]))
            return "0" + digits[2..];
        if (digits.Length == 10 && "2345589".Contains(digits[0]))
            return "0" + digits;
        return digits;
    }
}
