/*
 * Checks that a generated license code reads back unchanged after changes in case, spacing and
 * look-alike letters. The formatted code is four dash-separated groups of five symbols from a
 * 32-symbol alphabet. Bad input is refused with a specific CodeError.
 */
using SolsaTec.Licensing.Codes;

namespace SolsaTec.Tests.Licensing;

public class LicenseCodeTests
{
    [Fact]
    public void Generated_code_normalizes_from_its_typed_forms()
    {
        var code = LicenseCode.Generate();
        // Lower-cases the formatted code, pads the dashes with spaces and adds surrounding
        // whitespace, all of which normalization must strip.
        var typed = " " + LicenseCode.Format(code).ToLowerInvariant().Replace("-", " - ") + "\t";

        Assert.True(LicenseCode.TryNormalize(typed, out var normalized, out var error));
        Assert.Equal(code, normalized);
        Assert.Equal(CodeError.None, error);
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{5}(-[0-9A-HJKMNP-TV-Z]{5}){3}$", LicenseCode.Format(code));
    }

    [Fact]
    public void Look_alike_letters_read_as_digits()
    {
        // Alfabede 0 ve 1 olan bir kod bulunana dek üretilir; her denemede olasılık ~%65.
        var code = Enumerable.Range(0, 1000).Select(_ => LicenseCode.Generate()).First(c => c.Contains('0') || c.Contains('1'));
        var typed = code.Replace('1', 'l').Replace('0', 'O');

        Assert.True(LicenseCode.TryNormalize(typed, out var normalized, out _));
        Assert.Equal(code, normalized);
        Assert.True(LicenseCode.TryNormalize(code.Replace('1', 'I').Replace('0', 'o'), out normalized, out _));
        Assert.Equal(code, normalized);
    }

    [Fact]
    public void Refuses_with_the_reason()
    {
        var code = LicenseCode.Generate();
        // Swaps the last character for the next alphabet symbol, wrapping at the end. Only the
        // check character is then wrong, which gives ChecksumMismatch.
        var wrongCheck = code[..^1] + LicenseCode.Alphabet[(LicenseCode.Alphabet.IndexOf(code[^1]) + 1) % LicenseCode.Alphabet.Length];

        Assert.Equal(CodeError.ChecksumMismatch, Reason(wrongCheck));
        Assert.Equal(CodeError.Empty, Reason(" \t"));
        Assert.Equal(CodeError.WrongLength, Reason(code[..^1]));
        Assert.Equal(CodeError.WrongLength, Reason(code + "0"));
        // U is outside the alphabet, and so is the non-ASCII letter in the next case.
        Assert.Equal(CodeError.InvalidCharacter, Reason("U" + code[1..]));
        Assert.Equal(CodeError.InvalidCharacter, Reason("Ç" + code[1..]));
        Assert.Throws<ArgumentException>(() => LicenseCode.Format(code[..^1]));

        static CodeError Reason(string input)
        {
            Assert.False(LicenseCode.TryNormalize(input, out var normalized, out var error));
            // Every refusal also leaves the normalized output as an empty string.
            Assert.Equal("", normalized);
            return error;
        }
    }

}
