/*
 * Persists one login session per site as JSON encrypted through Dpapi, under the user's local
 * application data folder. Every file operation swallows its errors, so storage problems never
 * stop startup or login. The path is computed from SiteSelection.Current.Id on each use, so Save,
 * Load and Clear act on whichever site is selected at that moment.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CydeNex;

/// <summary>
/// نشست ذخیره‌شده هر سایت زیر %LocalAppData%\CydeNex، رمزشده با DPAPI.
/// </summary>
public static class TokenStore
{
    /// <summary>
    /// For a site whose Id is x, this resolves to CydeNex\session-x.dat inside
    /// LocalApplicationData.
    /// </summary>
    private static string StoreFile =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CydeNex", "session-" + SiteSelection.Current.Id + ".dat");

    public static void Save(string token, string username, string? displayName)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(
                new Stored { Token = token, Username = username, DisplayName = displayName });
            File.WriteAllBytes(StoreFile, Dpapi.Protect(json));
        }
        catch { /* non-fatal */ }
    }

    /// <summary>نشست سایت جاری؛ فایل نبود، خراب یا رمزگشایی‌نشدنی = بدون نشست.</summary>
    public static (string Token, string Username, string? DisplayName)? Load()
    {
        try
        {
            if (!File.Exists(StoreFile)) return null;
            var stored = JsonSerializer.Deserialize<Stored>(Dpapi.Unprotect(File.ReadAllBytes(StoreFile)));
            // A file that deserializes to null or holds an empty token counts as no session, just
            // like a missing or undecryptable file.
            if (string.IsNullOrEmpty(stored?.Token)) return null;
            return (stored.Token, stored.Username, stored.DisplayName);
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(StoreFile)) File.Delete(StoreFile);
        }
        catch { /* non-fatal */ }
    }

    /// <summary>
    /// Serialized shape of the stored file, using default property names.
    /// </summary>
    private class Stored
    {
        public string Token { get; set; } = "";
        public string Username { get; set; } = "";
        public string? DisplayName { get; set; }
    }
}
