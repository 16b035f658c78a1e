using System.Security.Cryptography;
using System.Text;

namespace SyneVan;

/// <summary>
/// The single password behind login on every device: whether a typed password is acceptable, and the
/// stretched proof and fingerprint made from it.
/// </summary>
internal static class AccountPassword
{
    /// <summary>
    /// Changing this alters new logins only; stored Login values keep their own Iterations for
    /// checking.
    /// </summary>
    internal const int Rounds = 600000;  // PBKDF2-HMAC-SHA256 rounds

    /// <summary>
    /// Part of the salt input, so changing it makes every stored proof stop matching.
    /// </summary>
    internal const string Label = "synevan-accounts/password/v1:";

    internal const int MinLength = 8;

    /// <summary>Why a password isn't acceptable, or null when it is.</summary>
    internal static string? Problem(string password)
    {
        // Length counts UTF-16 characters before normalisation, so a password shorter after NFKC
        // can still pass.
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            return $"Choose a password of at least {MinLength} characters.";
        return null;
    }

    /// <summary>The random salt the stretching is built from. Not secret (it's stored next to the hash).</summary>
    internal static string NewSalt()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The password stretched with PBKDF2 over the label followed by the salt.</summary>
    internal static string Stretch(string password, string saltHex, int iterations)
    {
        var label = Encoding.UTF8.GetBytes(Label);
        // Throws on an odd length or non-hex text.
        var salt = Convert.FromHexString(saltHex);
        var bytes = new byte[label.Length + salt.Length];
        Buffer.BlockCopy(label, 0, bytes, 0, label.Length);
        Buffer.BlockCopy(salt, 0, bytes, label.Length, salt.Length);
        // NFKC, so the same password typed on another keyboard gives the same proof.
        var key = Encoding.UTF8.GetBytes((password ?? "").Normalize(NormalizationForm.FormKC));
        // Cleared once stretching is done: a managed array lingers until the collector gets round to it.
        try { return Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(key, bytes, iterations, HashAlgorithmName.SHA256, 32)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>A SHA-256 fingerprint of a stretched password.</summary>
    internal static string Fingerprint(string proof)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(proof))).ToLowerInvariant();

    /// <summary>A password freshly chosen on this phone: a new salt, the proof, and its fingerprint.</summary>
    internal static Login NewLogin(string password, out string proof)
    {
        var salt = NewSalt();
        // The proof goes back out; only the fingerprint lands in the Login.
        proof = Stretch(password, salt, Rounds);
        return new Login(salt, Rounds, Fingerprint(proof));
    }

    /// <summary>The salt the proof was stretched with, how many rounds it took, and the fingerprint of the result.</summary>
    internal readonly record struct Login(string Salt, int Iterations, string Hash);
}
