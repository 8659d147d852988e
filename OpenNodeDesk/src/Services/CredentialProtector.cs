/*
 * Encrypts strings with Windows DPAPI for the current user and returns Base64 text, and reverses
 * that in Unprotect. Both methods return null on empty input or any failure instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace OpenNodeDesk.Services;

public static class CredentialProtector
{
    public static string? Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return null;
        }

        try
        {
            var data = Encoding.UTF8.GetBytes(plainText);
            // CurrentUser scope ties decryption to the same Windows user; no extra entropy is
            // passed.
            var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }
        catch
        {
            return null;
        }
    }

    public static string? Unprotect(string? cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return null;
        }

        try
        {
            // Malformed Base64 or data protected for another user throws here and ends in the
            // catch as null.
            var encrypted = Convert.FromBase64String(cipherText);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            return null;
        }
    }
}
