using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalleFen
{
  public class UserProfileStore
  {
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleFen", "profile.json");

    public string LoadName() => Load().GetValueOrDefault("name") ?? string.Empty;

    public string? LoadPassword()
    {
      var saved = Load().GetValueOrDefault("password");
      try
      {
        return saved == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser));
      }
      catch (Exception e) when (e is FormatException or CryptographicException)
      {
        // Saved before it was encrypted: the next sign-in with "remember me" saves it encrypted.
        return saved;
      }
    }

    public void SaveName(string name) => Save("name", name);

    // The password is encrypted for the current Windows user (DPAPI), never written in plain text.
    public void SavePassword(string? password) => Save("password", password == null ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)));

    private Dictionary<string, string?> Load()
    {
      return File.Exists(_path)
        ? JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(_path)) ?? new Dictionary<string, string?>()
        : new Dictionary<string, string?>();
    }

    private void Save(string key, string? value)
    {
      var profile = Load();
      profile[key] = value;
      Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
      File.WriteAllText(_path, JsonSerializer.Serialize(profile));
    }
  }
}
