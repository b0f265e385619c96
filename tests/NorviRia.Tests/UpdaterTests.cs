using System.Net;
using Xunit;

namespace NorviRia.Tests;

public class UpdaterTests
{
    [Fact]
    public void Comparar_ordena_por_numero_y_decide_si_hay_nueva_u_obligatoria()
    {
        Assert.True(Updater.Comparar("1.10.0", "1.9.5") > 0);
        Assert.Equal(0, Updater.Comparar("1.2", "1.2.0"));
        Assert.Equal(0, Updater.Comparar("1.2.3-beta", "1.2.3"));
        Assert.True(Updater.Comparar("2.0.0", "10.0.0") < 0);

        Assert.True(Updater.HayNueva(new VersionResponse { latest = "3.5.3" }));
        Assert.False(Updater.HayNueva(new VersionResponse { latest = Collector.AgentVersion }));
        Assert.False(Updater.HayNueva(new VersionResponse { latest = "" }));
        Assert.True(Updater.Obligatoria(new VersionResponse { latest = "9.0.0", min_version = "3.6.0" }));
        Assert.False(Updater.Obligatoria(new VersionResponse { latest = "9.0.0", min_version = Collector.AgentVersion }));
        Assert.False(Updater.Obligatoria(new VersionResponse { latest = "9.0.0" }));
    }

    [Fact]
    public async Task DescargarYLanzar_rechaza_y_borra_un_fichero_cuya_huella_no_coincide()
    {
        int puerto = Entorno.PuertoLibre();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        http.Start();
        var servir = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            var datos = new byte[] { 1, 2, 3, 4 };
            ctx.Response.ContentLength64 = datos.Length;
            ctx.Response.OutputStream.Write(datos, 0, datos.Length);
            ctx.Response.Close();
        });
        var v = new VersionResponse { latest = "9.9.1", url = $"http://127.0.0.1:{puerto}/setup.exe", sha256 = new string('a', 64) };

        var r = await Updater.DescargarYLanzar(v, null, null, CancellationToken.None);
        await servir;

        Assert.False(r.Ok);
        Assert.False(r.Cancelado);
        Assert.Contains("no coincide", r.Motivo);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "NorviRia-Setup-9.9.1.exe")));
    }
}
