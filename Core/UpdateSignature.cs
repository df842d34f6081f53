using System.Security.Cryptography;

namespace TorveTra.Core;

/// <summary>
/// Packages are signed, ECDSA P-256 over SHA-256, and a download is used only when its signature
/// holds against the public key.
/// </summary>
public static class UpdateSignature
{
    /// <summary>
    /// The public key (SubjectPublicKeyInfo) packages are signed with. It is empty, so no package
    /// verifies and an install ends in its failure message.
    /// </summary>
    public static byte[] PublicKey { get; } = [];

    public static bool Verify(Stream data, string? signature, byte[] publicKey)
    {
        if (publicKey.Length == 0 || string.IsNullOrEmpty(signature))
            return false;
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return false;
        }
    }
}
