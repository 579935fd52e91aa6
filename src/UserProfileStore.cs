using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DalleFen
{
  public class UserProfileStore
  {
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleFen", "profile.json");

    public string LoadName() => Load().GetValueOrDefault("name") ?? string.Empty;

    public string? LoadPassword() => Load().GetValueOrDefault("password");

    public void SaveName(string name) => Save("name", name);

    public void SavePassword(string? password) => Save("password", password);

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
