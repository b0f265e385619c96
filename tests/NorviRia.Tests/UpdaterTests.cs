/*
 * Checks version comparison and the installer download in Updater and UpdateForm. The manifest
 * from the backend holds the url and hash. DescargarYLanzar downloads to a fixed temp path, checks
 * the hash and runs the installer. A failure reports Ok false with a reason, and a cancellation
 * reports Cancelado.
 */
using Xunit;

namespace NorviRia.Tests;

public class UpdaterTests
{
    [Fact]
    public void Comparar_ordena_por_numero_y_decide_si_hay_nueva_u_obligatoria()
    {
        // Version parts compare as numbers, so 10 beats 9 where text order would not. Missing
        // parts count as zero, and a -beta suffix is ignored.
        Assert.True(Updater.Comparar("1.10.0", "1.9.5") > 0);
        Assert.Equal(0, Updater.Comparar("1.2", "1.2.0"));
        Assert.Equal(0, Updater.Comparar("1.2.3-beta", "1.2.3"));
        Assert.True(Updater.Comparar("2.0.0", "10.0.0") < 0);

        // HayNueva compares latest against Collector.AgentVersion, and an empty latest means there
        // is no update.
        Assert.True(Updater.HayNueva(new VersionResponse { latest = "3.5.3" }));
        Assert.False(Updater.HayNueva(new VersionResponse { latest = Collector.AgentVersion }));
        Assert.False(Updater.HayNueva(new VersionResponse { latest = "" }));
        // Here Obligatoria follows min_version: a minimum above the running version forces the
        // update, while one equal to it or absent does not.
        Assert.True(Updater.Obligatoria(new VersionResponse { latest = "9.0.0", min_version = "3.6.0" }));
        Assert.False(Updater.Obligatoria(new VersionResponse { latest = "9.0.0", min_version = Collector.AgentVersion }));
        Assert.False(Updater.Obligatoria(new VersionResponse { latest = "9.0.0" }));
    }

    /// <summary>El stand-in anuncia 9.9.1 con un fichero como instalador; el manifiesto es el que publica.</summary>
    static async Task<(Backend, VersionResponse)> Publicado(string instalador)
    {
        var b = new Backend(new Stubs.Opciones { Ultima = "9.9.1", Instalador = instalador });
        return (b, await new ApiClient(b.Base, null).GetVersion());
    }

    /// <summary>
    /// The download for 9.9.1 lands here, and the tests check that it is gone after a rejected or
    /// cancelled download.
    /// </summary>
    static string Descargado => Path.Combine(Path.GetTempPath(), "NorviRia-Setup-9.9.1.exe");

    [Fact]
    public async Task DescargarYLanzar_ejecuta_el_instalador_cuya_huella_coincide()
    {
        var marca = Path.Combine(Path.GetTempPath(), "marca-" + Guid.NewGuid().ToString("N"));
        // The launched installer inherits this variable and writes its mark there, which shows
        // that it actually ran.
        Environment.SetEnvironmentVariable("NORVIRIA_MARCA", marca);
        var (b, v) = await Publicado(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Marca.exe"));
        using (b)
        {
            var r = await Updater.DescargarYLanzar(v, null, null, CancellationToken.None);

            Assert.True(r.Ok, r.Motivo);
            // The installer runs as a separate process, so the test polls for the mark for up to
            // 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && !File.Exists(marca); i++) await Task.Delay(100);
            Assert.StartsWith("instalado", File.ReadAllText(marca));
        }
    }

    [Fact]
    public async Task DescargarYLanzar_rechaza_y_borra_un_fichero_cuya_huella_no_coincide()
    {
        var (b, v) = await Publicado(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Marca.exe"));
        using (b)
        {
            // Sixty-four 'a' characters have the shape of a hash but cannot match the file. The
            // download must be rejected, not counted as cancelled, and deleted.
            v.sha256 = new string('a', 64);
            var r = await Updater.DescargarYLanzar(v, null, null, CancellationToken.None);

            Assert.False(r.Ok);
            Assert.False(r.Cancelado);
            Assert.Contains("no coincide", r.Motivo);
            Assert.False(File.Exists(Descargado));
        }
    }

    [Fact]
    public async Task DescargarYLanzar_sin_url_o_sin_huella_no_descarga_nada()
    {
        // The first manifest has a hash but no url, the second a url but no hash. Both are refused
        // with the same message.
        foreach (var v in new[] { new VersionResponse { latest = "9.9.1", sha256 = "ab" }, new VersionResponse { latest = "9.9.1", url = "http://127.0.0.1:1/x.exe" } })
        {
            var r = await Updater.DescargarYLanzar(v, null, null, CancellationToken.None);
            Assert.False(r.Ok);
            Assert.False(r.Cancelado);
            Assert.Contains("dirección de descarga o su huella", r.Motivo);
        }
    }

    [Fact]
    public void Cancelar_en_la_ventana_espera_a_que_pare_la_descarga_y_la_da_por_cancelada()
    {
        // This listener accepts connections but never answers, so the download hangs until it is
        // cancelled.
        var colgado = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        colgado.Start();
        var v = new VersionResponse { latest = "9.9.1", sha256 = "ab",
            url = $"http://127.0.0.1:{((System.Net.IPEndPoint)colgado.LocalEndpoint).Port}/x.exe" };
        UpdateForm? f = null;
        var hilo = new Thread(() =>
        {
            f = new UpdateForm(v, CancellationToken.None);
            // The context is set on this thread before ShowDialog, so continuations started from
            // the timer's click come back to the form's thread.
            SynchronizationContext.SetSynchronizationContext(new PorLaVentana(f));
            var t = new System.Windows.Forms.Timer { Interval = 500 };
            // Lo mismo que hace Escape: pulsar el boton de cancelar de la ventana.
            t.Tick += (_, _) => { t.Stop(); f.CancelButton.PerformClick(); };
            t.Start();
            f.ShowDialog();
        }) { IsBackground = true };
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();

        // Join caps the wait at 30 s, so a cancel that never stops the download fails the test
        // instead of hanging it.
        Assert.True(hilo.Join(30000));
        Assert.True(f!.Cancelado);
        colgado.Stop();
    }

    sealed class CancelarAlPrimerBloque : IProgress<(long, long?)>
    {
        public readonly CancellationTokenSource Cts = new();
        /// <summary>
        /// Cancels as soon as a progress report shows any bytes received.
        /// </summary>
        public void Report((long, long?) p) { if (p.Item1 > 0) Cts.Cancel(); }
    }

    [Fact]
    public async Task Una_descarga_cancelada_no_deja_fichero()
    {
        var grande = Path.GetTempFileName();
        // 4 MiB of zeros make the download long enough that the first progress report arrives
        // before it ends.
        File.WriteAllBytes(grande, new byte[4 * 1024 * 1024]);
        var (b, v) = await Publicado(grande);
        using (b)
        {
            var p = new CancelarAlPrimerBloque();
            var r = await Updater.DescargarYLanzar(v, p, null, p.Cts.Token);

            Assert.True(r.Cancelado);
            Assert.False(File.Exists(Descargado));
        }
    }

    /// <summary>Los await de la ventana vuelven a su hilo, como con el contexto de WinForms del programa
    /// (el de Mono ya quedo atado al hilo que inicio las pruebas).</summary>
    sealed class PorLaVentana(System.Windows.Forms.Control ventana) : SynchronizationContext
    {
        /// <summary>
        /// Only Post is overridden. BeginInvoke queues the callback on the window's message loop.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? estado) => ventana.BeginInvoke(d, estado);
    }
}
