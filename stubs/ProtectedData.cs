/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the core
 * library only when it is built off Windows. It hands the work on to ASP.NET Core Data Protection:
 * the local-machine scope keeps its key ring in a GitManager folder under the machine-wide
 * application data folder, the current-user scope in the user's own one, and the optional entropy
 * becomes part of the protector's purpose.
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
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => CreateProtector(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => CreateProtector(optionalEntropy, scope).Unprotect(encryptedData);

    private static IDataProtector CreateProtector(byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var folder = Environment.GetFolderPath(scope == DataProtectionScope.LocalMachine ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var keys = new IO.DirectoryInfo(IO.Path.Combine(folder, "GitManager", "DataProtection-Keys"));
        return DataProtectionProvider.Create(keys, builder => builder.SetApplicationName("GitManager")).CreateProtector("ProtectedData", Convert.ToBase64String(optionalEntropy ?? []));
    }
}
