/*
 * Persists app settings as indented JSON, and a token string encrypted with DPAPI for the current
 * user, under a NorviRia folder in the user's application data directory. LoadConfig always
 * returns a config with an install_id, creating and saving one when the file is missing,
 * unreadable or lacks it. Every method swallows its errors except SaveToken.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorviRia;

/// <summary>
/// Property names are written verbatim as JSON keys, so renaming one changes the file format.
/// </summary>
public class AppConfig
{
    public string api_base { get; set; } = "https://tournament-service.example";
    public bool consent { get; set; }
    public string? consent_at { get; set; }
    public string? consent_version { get; set; }
    public string? install_id { get; set; }
    public PerfilJugador? profile { get; set; }
    public bool tournament_test_mode { get; set; }
    public bool gzip_requests { get; set; }
}

public static class Storage
{
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorviRia");
    static string ConfigPath => Path.Combine(Dir, "config.json");
    static string TokenPath => Path.Combine(Dir, "token.bin");
    public static string DataDir => Dir;

    public static AppConfig LoadConfig()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var c = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath));
                if (c != null)
                {
                    // A missing install_id is generated and written back at once, so the id stays
                    // the same on later runs.
                    if (string.IsNullOrEmpty(c.install_id)) { c.install_id = Guid.NewGuid().ToString(); SaveConfig(c); }
                    return c;
                }
            }
        }
        catch { }
        // Reached when the file is missing, deserializes to null or fails to parse; a corrupt file
        // is overwritten with defaults.
        var fresh = new AppConfig { install_id = Guid.NewGuid().ToString() };
        SaveConfig(fresh);
        return fresh;
    }

    public static void SaveConfig(AppConfig cfg)
    {
        try
        {
            // Write failures are ignored, so a freshly generated install_id may not persist, and a
            // new one would be created next run.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static void SaveToken(string token)
    {
        Directory.CreateDirectory(Dir);
        // CurrentUser scope means only the same Windows user can decrypt the file. Unlike the
        // other methods, exceptions reach the caller.
        var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, enc);
    }

    public static string? LoadToken()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            // A missing file, a failed decryption or any other error all return null, and the
            // caller cannot tell them apart.
            var dec = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(dec);
        }
        catch { return null; }
    }

    public static void ClearToken()
    { try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { } }
}
