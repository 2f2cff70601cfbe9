/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws on Linux.
 * It hands the work to ASP.NET Core Data Protection with its keys kept in the current user's
 * LocalApplicationData folder, so a blob protected by one user cannot be read by another. The
 * entropy becomes the protector's purpose, so a blob only opens with the entropy it was made with.
 */
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

public static class ProtectedData
{
    private static readonly Lazy<IDataProtectionProvider> Provider = new(() => DataProtectionProvider.Create(
        new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ProtectedData.Keys"))));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy).Protect(userData);

    /// <summary>
    /// A blob that does not open throws CryptographicException, as DPAPI does.
    /// </summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy).Unprotect(encryptedData);

    private static IDataProtector Protector(byte[]? entropy) =>
        Provider.Value.CreateProtector("ProtectedData", Convert.ToBase64String(entropy ?? []));
}
