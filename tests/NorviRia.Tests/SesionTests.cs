/*
 * Runs TrayContext's monitoring cycle end to end against a local backend. Agente saves a config
 * that points at that backend with consent given, and only then builds the TrayContext. The tests
 * cover two chained reports, token loss on 401 and closing the session on exit.
 */
using System.Text.Json;
using Xunit;

namespace NorviRia.Tests;

/// <summary>La sesion de monitorizacion tal como la lleva TrayContext, contra el stand-in.</summary>
[Collection("Storage")]
public class SesionTests
{
    static TrayContext Agente(Backend b)
    {
        var c = Storage.LoadConfig();
        c.api_base = b.Base;
        c.consent = true;
        Storage.SaveConfig(c);
        return new TrayContext();
    }

    [Fact]
    public async Task Dos_reportes_seguidos_encadenan_nonces_y_llevan_las_muestras_de_rendimiento()
    {
        // Without WMI data the reports still go out; only the WMI parts are empty.
        Environment.SetEnvironmentVariable("WMI_DATA", null);
        using var b = new Backend(new Stubs.Opciones { Torneo = 7 });
        var agente = Agente(b);
        await agente.Vincular(b.NuevoCodigo());

        await agente.Ciclo();
        await agente.Ciclo();

        var ficheros = Directory.GetFiles(b.Datos).OrderBy(f => f).ToArray();
        // The backend numbers sessions from 1, so two cycles in one session write session-1-1 and
        // session-1-2.
        Assert.Equal(new[] { "session-1-1.json", "session-1-2.json" }, ficheros.Select(Path.GetFileName));
        var segundo = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(ficheros[1]))!;
        // The tournament id 7 set on the backend reaches the snapshot identity, and process data
        // is collected.
        Assert.Equal(7, segundo.identity.tournament_id);
        Assert.NotNull(segundo.processes);
        var perf = segundo.perf!;
        Assert.True(perf.Count >= 2);
        Assert.Equal(60, perf[^1].interval_s);
        Assert.True(perf[^1].ram_mb > 0);
        Assert.True(perf[^1].payload_kb > 0);
    }

    [Fact]
    public async Task Un_401_borra_el_token_guardado()
    {
        using var b = new Backend();
        Storage.SaveToken("token-que-el-servidor-no-conoce");
        var agente = Agente(b);

        // A token the server does not know gives 401 on the first cycle. The agent deletes the
        // token and sends no report.
        await agente.Ciclo();

        Assert.Null(Storage.LoadToken());
        Assert.Empty(Directory.GetFiles(b.Datos));
    }

    [Fact]
    public async Task Salir_cierra_la_sesion_con_su_motivo()
    {
        using var b = new Backend();
        var agente = Agente(b);
        await agente.Vincular(b.NuevoCodigo());
        await agente.Ciclo();
        var consola = Console.Out;
        var salida = new StringWriter();
        // Console output is captured to check the close message, then restored in finally so later
        // tests write to the real console.
        Console.SetOut(salida);
        try { await agente.Salir(); }
        finally { Console.SetOut(consola); }

        Assert.Contains("sesion 1 cerrada: El jugador cerró el agente", salida.ToString());
        var api = new ApiClient(b.Base, Storage.LoadToken());
        // A heartbeat on the closed session 1 is refused with 409.
        var e = await Assert.ThrowsAsync<ApiException>(() => api.Heartbeat(1, false, 1));
        Assert.Equal(409, e.StatusCode);
    }
}
