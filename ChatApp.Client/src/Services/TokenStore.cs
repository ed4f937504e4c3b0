/*
 * Stores the login token in the session file, encrypted with Windows DPAPI under the current
 * user's scope, so only the same Windows account can read it back. Load returns null when the file
 * is absent or cannot be decrypted, logging the error; Save lets exceptions escape; Clear ignores
 * I/O errors.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ChatApp.Client.Services;

/// <summary>
/// Persists the login token, DPAPI-protected and bound to the Windows account.
/// </summary>
public static class TokenStore
{
    public static void Save(string token)
    {
        // No extra entropy is supplied, so decryption depends only on the Windows user account.
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(AppPaths.TokenFile, protectedBytes);
    }

    public static string Load()
    {
        try
        {
            if (!File.Exists(AppPaths.TokenFile))
            {
                return null;
            }
            // Unprotect throws for data protected under another account or machine, which lands in
            // the catch and yields null.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.TokenFile), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            Log.Error("Reading saved login", ex);
            return null;
        }
    }

    public static void Clear()
    {
        // Only IOException is swallowed; other failures such as access denial still propagate.
        try { File.Delete(AppPaths.TokenFile); } catch (IOException) { }
    }
}
