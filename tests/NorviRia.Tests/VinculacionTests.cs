/*
 * Checks that pairing with a web-issued code against a local test backend stores a token and
 * profile, and that an unissued code fails with 404. It also checks that the pairing form enables
 * its button only for a complete code, and that the dashboard lists log lines with the newest
 * last.
 */
using Xunit;

namespace NorviRia.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time, so the shared stored token and config are not
/// raced.
/// </summary>
[Collection("Storage")]
public class VinculacionTests
{
    [Fact]
    public async Task Un_codigo_de_la_web_deja_token_y_perfil_guardados()
    {
        using var b = new Backend();
        Storage.ClearToken();
        var c = Storage.LoadConfig();
        c.api_base = b.Base;
        Storage.SaveConfig(c);
        var agente = new TrayContext();

        var perfil = await agente.Vincular(b.NuevoCodigo("bea"));

        Assert.Equal("bea", perfil!.username);
        Assert.False(string.IsNullOrEmpty(Storage.LoadToken()));
        Assert.Equal("bea#7", Storage.LoadConfig().profile!.gamertag);
        // A code the backend never issued fails with a 404 ApiException.
        var e = await Assert.ThrowsAsync<ApiException>(() => new TrayContext().Vincular("ABCD2345"));
        Assert.Equal(404, e.StatusCode);
    }

    [Fact]
    public void PairingForm_no_deja_vincular_hasta_que_el_codigo_esta_completo()
    {
        using var f = new PairingForm("http://127.0.0.1:1");
        var entrada = Todos(f).OfType<CodeInput>().Single();
        var caja = entrada.Controls.OfType<TextBox>().Single();
        var ok = Todos(f).OfType<Button>().Single(x => x.Text == "Vincular");

        Assert.False(ok.Enabled);
        // Without the dash this is seven characters, one short, so the button stays disabled.
        caja.Text = "abcd-234";
        Assert.False(ok.Enabled);
        caja.Text = "abcd-2345";
        Assert.True(ok.Enabled);
        // The code is read back uppercased with the dash removed.
        Assert.Equal("ABCD2345", f.Code);
        caja.Text = "abcd 23";
        Assert.False(ok.Enabled);
    }

    /// <summary>
    /// Recursively yields every descendant control, each parent before its own children.
    /// </summary>
    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(h => Todos(h).Prepend(h));
}

public class PanelTests
{
    [Fact]
    public void El_panel_muestra_las_lineas_del_log_con_la_mas_nueva_al_final()
    {
        Log.Info("linea-panel-1");
        Log.Warn("linea-panel-2");

        using var f = new DashboardForm(new EstadoAgente(true, new PerfilJugador { username = "ana" }, 4, true, DateTime.Now, null, null));

        // Takes the only TextBox sitting one level below the form.
        var lineas = f.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<TextBox>()).Single().Lines;
        Assert.Equal(Log.Ultimas(), lineas);
        Assert.EndsWith("[WARN] linea-panel-2", lineas[^1]);
    }
}
