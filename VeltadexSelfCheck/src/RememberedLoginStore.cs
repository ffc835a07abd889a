/*
 * Keeps one username and its password for seven days in a JSON file under the user's local
 * application data, with the password protected by Windows DPAPI for the current user. Save
 * encrypts the password and stamps the UTC time. Load deletes the file and returns null when the
 * record is unreadable, expired or cannot be decrypted. Clear ignores IO and access errors, so
 * Load's failure paths can call it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Veltadex.SelfCheck;

/// <summary>Persists the password of the manual bridge login for one local week.</summary>
internal sealed class RememberedLoginStore
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veltadex", "SelfCheck", "remembered-login.json");

    public RememberedLogin? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var record = JsonSerializer.Deserialize<RememberedLoginRecord>(File.ReadAllText(_path));
            // The comparison is <=, so a record saved exactly seven days ago already counts as
            // expired.
            if (record is null || record.SavedAtUtc <= DateTimeOffset.UtcNow - Lifetime)
            {
                Clear();
                return null;
            }

            var password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(record.Password), null, DataProtectionScope.CurrentUser));
            // A blank username or an empty password gives null but leaves the file in place.
            return string.IsNullOrWhiteSpace(record.Username) || string.IsNullOrEmpty(password) ? null : new(record.Username, password);
        }
        catch (Exception)
        {
            Clear();
            return null;
        }
    }

    public void Save(string username, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // With no extra entropy and user scope, only the same Windows user can unprotect the
        // bytes.
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        var record = new RememberedLoginRecord(username, Convert.ToBase64String(encrypted), DateTimeOffset.UtcNow);
        File.WriteAllText(_path, JsonSerializer.Serialize(record));
    }

    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private sealed record RememberedLoginRecord(string Username, string Password, DateTimeOffset SavedAtUtc);
}

internal sealed record RememberedLogin(string Username, string Password);
