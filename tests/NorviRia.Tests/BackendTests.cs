/*
 * Drives ApiClient against a local backend server that each test starts on a free port with its
 * own data folder, covering pairing, the report nonce chain and gzip uploads. Report tests start a
 * session first, because every report needs the session id and the current nonce.
 */
using System.Text.Json;
using Xunit;

namespace NorviRia.Tests;

/// <summary>El agente (ApiClient) contra el stand-in del backend.</summary>
public class BackendTests
{
    [Fact]
    public async Task Vincular_con_un_codigo_de_la_web_y_rechazar_codigos_malos_o_caducados()
    {
        using var b = new Backend();
        var api = new ApiClient(b.Base, null);

        var r = await api.PairClaim(b.NuevoCodigo(), "huella", "26200.1");
        Assert.False(string.IsNullOrEmpty(r.device_token));
        Assert.Equal("ana", r.profile!.username);
        Assert.Equal(b.Base + "/avatar.png", r.profile.avatar_url);

        // An unknown code gives 404 with a JSON body carrying a "detail" field, and both reach the
        // test through ApiException.StatusCode and Body.
        var e = await Assert.ThrowsAsync<ApiException>(() => api.PairClaim("ZZZZ2222", "huella", "26200.1"));
        Assert.Equal(404, e.StatusCode);
        Assert.Contains("detail", e.Body);

        // A zero code lifetime makes every new code expired at once, so claiming one gives 410
        // instead of a token.
        b.Servidor.VidaCodigo = TimeSpan.Zero;
        e = await Assert.ThrowsAsync<ApiException>(() => api.PairClaim(b.NuevoCodigo(), "huella", "26200.1"));
        Assert.Equal(410, e.StatusCode);
    }

    [Fact]
    public async Task Reportes_siguen_la_cadena_de_nonces_y_un_nonce_gastado_da_409()
    {
        using var b = new Backend();
        var api = await b.Vinculado();
        var s = await api.SessionStart(null, null);

        var r1 = await api.Report(s.session_id, s.nonce, new Snapshot());
        var r2 = await api.Report(s.session_id, r1.next_nonce, new Snapshot());
        Assert.True(r2.ok);
        Assert.NotEqual(r1.next_nonce, r2.next_nonce);

        // Reusing a nonce that was already spent is refused with 409, and the refused report
        // writes no file, so only the two accepted reports are on disk.
        var e = await Assert.ThrowsAsync<ApiException>(() => api.Report(s.session_id, r1.next_nonce, new Snapshot()));
        Assert.Equal(409, e.StatusCode);
        Assert.Equal(2, Directory.GetFiles(b.Datos, $"session-{s.session_id}-*.json").Length);
    }

    [Fact]
    public async Task Un_reporte_comprimido_con_gzip_se_acepta_y_se_guarda_entero()
    {
        using var b = new Backend();
        var api = await b.Vinculado(gzip: true);
        var s = await api.SessionStart(null, null);
        var snap = new Snapshot();
        // 200 drivers with long paths make the body large enough to check the sent size and the
        // full round trip.
        for (int i = 0; i < 200; i++) snap.drivers.Add(new DriverInfo { name = "drv" + i, path = @"C:\Windows\System32\drivers\drv" + i + ".sys" });

        var r = await api.Report(s.session_id, s.nonce, snap);

        Assert.True(r.ok);
        Assert.True(api.UltimoEnvioKb > 4);
        // The server stores each report as session-{id}-{n}.json with n counting from 1. Reading
        // it back with all 200 drivers in order shows that the gzip body was decoded whole.
        var guardado = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(Path.Combine(b.Datos, $"session-{s.session_id}-1.json")))!;
        Assert.Equal(200, guardado.drivers.Count);
        Assert.Equal("drv199", guardado.drivers[199].name);
    }
}
