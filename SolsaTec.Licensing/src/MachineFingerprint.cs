using System.Security.Cryptography;
using System.Text;

namespace SolsaTec.Licensing;

/// <summary>
/// Makine kimliği: MachineGuid'den türetilen etiketli hash.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>MachineGuid → etiketlenmiş SHA-256 (küçük harf hex). GUID boşsa exception;
    /// uydurulmuş bir değer üretilmez.</summary>
    public static string Compute(string machineGuid)
    {
        // Rejects null, empty or whitespace-only input, so no hash is ever produced from a blank
        // GUID.
        if (string.IsNullOrWhiteSpace(machineGuid))
            throw new ArgumentException("MachineGuid boş; uydurma bir değer üretilmez.", nameof(machineGuid));

        // Trimming means surrounding whitespace does not change the hash. The prefix keeps this
        // hash distinct from a plain SHA-256 of the same GUID.
        var bytes = Encoding.UTF8.GetBytes(LicenseConstants.MachineHashPrefix + machineGuid.Trim());
        // The output is always 64 lowercase hex characters, which is exactly what IsValid accepts.
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>64 hanelik küçük harf hex mi; büyük harf reddedilir.</summary>
    public static bool IsValid(string? hash) =>
        hash is { Length: 64 } && hash.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
