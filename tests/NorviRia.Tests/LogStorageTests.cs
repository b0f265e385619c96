/*
 * Covers log redaction, the bounded in-memory log, and config and token persistence in the agent
 * data folder. The storage tests share one collection because they read and rewrite the same
 * config.json and token.bin.
 */
using System.Text.Json;
using Xunit;

namespace NorviRia.Tests;

public class LogTests
{
    [Fact]
    public void Redact_deja_largo_y_cuatro_primeros_caracteres()
    {
        Assert.Equal("(vacio)", Log.Redact(null));
        Assert.Equal("(vacio)", Log.Redact(""));
        // Redact keeps the length and at most the first four characters: "abcdef" gives len=6
        // pre=abcd, while "ab" keeps both characters.
        Assert.Equal("len=6 pre=abcd", Log.Redact("abcdef"));
        Assert.Equal("len=2 pre=ab", Log.Redact("ab"));
    }

    [Fact]
    public void Ultimas_guarda_solo_las_500_mas_recientes()
    {
        for (int i = 0; i < 600; i++) Log.Info("linea-cola " + i);
        var u = Log.Ultimas();
        Assert.Equal(500, u.Length);
        Assert.EndsWith("linea-cola 599", u[^1]);
        Assert.DoesNotContain(u, l => l.EndsWith("linea-cola 99"));
    }
}

[Collection("Storage")]
public class StorageTests
{
    static string Config => Path.Combine(Storage.DataDir, "config.json");

    [Fact]
    public void Config_se_guarda_y_se_vuelve_a_leer_igual()
    {
        var c = Storage.LoadConfig();
        c.consent = true;
        c.api_base = "http://servidor.prueba";
        c.profile = new PerfilJugador { username = "ana", gamertag = "Ana#1" };
        Storage.SaveConfig(c);

        var l = Storage.LoadConfig();
        Assert.Equal(c.install_id, l.install_id);
        Assert.True(l.consent);
        Assert.Equal("http://servidor.prueba", l.api_base);
        Assert.Equal("Ana#1", l.profile!.gamertag);
    }

    [Fact]
    public void Config_corrupta_se_reemplaza_por_una_nueva_con_otro_install_id()
    {
        var antes = Storage.LoadConfig().install_id;
        // Unparseable JSON makes LoadConfig start over with a new install_id and consent false,
        // and it writes the new config back at once.
        File.WriteAllText(Config, "{ esto no es json");

        var c = Storage.LoadConfig();
        Assert.NotEqual(antes, c.install_id);
        Assert.False(c.consent);
        Assert.Equal(c.install_id, JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(Config))!.install_id);
    }

    [Fact]
    public void Token_se_guarda_cifrado_se_lee_y_se_borra()
    {
        Storage.SaveToken("token-secreto-123");
        // The plain token text must not appear in token.bin.
        Assert.DoesNotContain("token-secreto", File.ReadAllText(Path.Combine(Storage.DataDir, "token.bin")));
        Assert.Equal("token-secreto-123", Storage.LoadToken());
        Storage.ClearToken();
        Assert.Null(Storage.LoadToken());
    }
}
