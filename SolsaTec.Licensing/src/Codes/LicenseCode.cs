namespace SolsaTec.Licensing.Codes;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 20 karakterlik, insan tarafından aktarılabilen takip kodu.
/// <para>
/// Lisans ANAHTARI ile KARIŞTIRILMAMALIDIR: bu kod yalnızca bir hakkı teşhis eder.
/// </para>
/// </summary>
public static class LicenseCode
{
    // 0-9 A-Z, fakat karışanlar (I, L, O, U) çıkarılmış: TAM 32 karakter = 5 bit.

    /// <summary>Sayı–harf alfabesi (Crockford tabanı).</summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Öz uzunluğu.</summary>
    public const int PayloadLength = 18;

    /// <summary>Denetim uzunluğu.</summary>
    public const int ChecksumLength = 2;

    /// <summary>Normalleştirilmiş toplam uzunluk.</summary>
    public const int Length = PayloadLength + ChecksumLength;

    /// <summary>
    /// Alfabe içinden rastgele bir öz üretir ve denetim basamaklarını ekler.
    /// </summary>
    public static string Generate()
    {
        // 18 characters at 5 bits each give 90 random bits, and stackalloc avoids a heap buffer
        // for this short, fixed size.
        Span<char> chars = stackalloc char[PayloadLength];
        for (var i = 0; i < PayloadLength; i++)
        {
            // GetInt32(32) is uniform over the alphabet because the range is exactly 32, so no
            // symbol is favoured.
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        var payload = new string(chars);
        return payload + Checksum(payload);
    }

    /// <summary>Normalleşmiş koda gruplama ekler: "XXXXX-XXXXX-XXXXX-XXXXX".</summary>
    public static string Format(string normalized)
    {
        if (normalized.Length != Length)
        {
            throw new ArgumentException("Yalnızca normalleştirilmiş 20 karakterlik kod biçimlendirilir.", nameof(normalized));
        }

        // Four groups of 5 cover exactly Length (20); changing Length requires changing this
        // grouping.
        return string.Join('-', Enumerable.Range(0, 4).Select(i => normalized.Substring(i * 5, 5)));
    }

    /// <summary>
    /// Kullanıcının yazdığı metni normalleştir.
    /// <para>
    /// Ayraçlar ve boşluklar atlanır; I ve L'yi 1'e, O'yu 0'a DÖNÜŞTÜRÜYORUZ.
    /// </para>
    /// </summary>
    public static bool TryNormalize(string input, out string normalized, out CodeError error)
    {
        normalized = "";
        error = CodeError.None;

        if (string.IsNullOrWhiteSpace(input))
        {
            error = CodeError.Empty;
            return false;
        }

        var raw = new StringBuilder(Length);
        foreach (var c in input)
        {
            if (c is '-' or '_' or ' ' or '\t' or '\r' or '\n')
            {
                continue;
            }

            // Upper-casing must come before the look-alike mapping so that typed 'i', 'l' and 'o'
            // are also converted.
            var ch = char.ToUpperInvariant(c);
            ch = ch switch
            {
                'I' => '1',
                'L' => '1',
                'O' => '0',
                _ => ch,
            };

            if (ch == 'U')
            {
                error = CodeError.InvalidCharacter;
                return false;
            }

            // This rejects any character left after mapping that is outside the alphabet,
            // including non-ASCII letters.
            if (Alphabet.IndexOf(ch) < 0)
            {
                error = CodeError.InvalidCharacter;
                return false;
            }

            raw.Append(ch);
        }

        // The length is checked only after separators are dropped, so any dash or space layout is
        // accepted.
        if (raw.Length != Length)
        {
            error = CodeError.WrongLength;
            return false;
        }

        var normalizedValue = raw.ToString();
        var payload = normalizedValue[..PayloadLength];
        var checksum = normalizedValue[PayloadLength..];
        // An ordinal comparison is sufficient because both sides are already upper-case alphabet
        // characters.
        if (!string.Equals(checksum, Checksum(payload), StringComparison.Ordinal))
        {
            error = CodeError.ChecksumMismatch;
            return false;
        }

        normalized = normalizedValue;
        return true;
    }

    /// <summary>
    /// Veritabanında anahtar olarak özün (18 karakter) SHA-256 karmasını döndürür;
    /// denetim basamakları karmaya katılmaz.
    /// </summary>
    public static byte[] Lookup(string normalized)
    {
        // Only the length is checked here; the checksum is not, so callers should pass
        // TryNormalize output.
        if (normalized.Length != Length)
        {
            throw new ArgumentException("Yalnızca normalleştirilmiş kod için.", nameof(normalized));
        }

        // Only the payload is hashed, so the database key does not depend on the two checksum
        // characters.
        return SHA256.HashData(Encoding.ASCII.GetBytes(normalized[..PayloadLength]));
    }

    /// <summary>
    /// Denetim basamakları: özün SHA-256 karmasının en üstteki 10 biti,
    /// iki 5 bitlik basamağa bölünerek alfabeyle yazılır.
    /// </summary>
    internal static string Checksum(string payload)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(payload));
        // The top 10 bits of the hash, 0..1023. For example, 0xFF,0xC0 gives 1023, which is
        // written as indices 31,31 ("ZZ").
        var value = (hash[0] << 2) | (hash[1] >> 6);
        Span<char> check = stackalloc char[ChecksumLength];
        // value >> 5 is at most 31, so both indices stay inside the 32-character alphabet.
        check[0] = Alphabet[value >> 5];
        check[1] = Alphabet[value & 31];
        return new string(check);
    }
}

/// <summary>TryNormalize için normalleştirilemeyen sebep.</summary>
public enum CodeError
{
    /// <summary>
    /// None is the zero default, which TryNormalize leaves in place on success.
    /// </summary>
    None = 0,
    Empty,
    InvalidCharacter,
    WrongLength,
    ChecksumMismatch,
}
