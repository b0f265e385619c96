using System.Text.Json;

namespace NorviRia;

/// <summary>
/// El agente en la bandeja del sistema: pide el consentimiento, vincula el PC con la cuenta
/// del jugador y ofrece el menu del clic derecho.
/// </summary>
public class TrayContext : ApplicationContext
{
    /// <summary>Version del texto de consentimiento que acepta el jugador.</summary>
    private const string VersionConsentimiento = "1";

    private readonly NotifyIcon _icono;
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripItem _vincular;
    private readonly AppConfig _cfg = Storage.LoadConfig();
    private readonly Collector _collector = new();
    private ApiClient _api;
    /// <summary>Recoleccion ampliada (procesos y red local): apagada hasta que una sesion diga otra cosa.</summary>
    private bool _torneoActivo;

    public TrayContext()
    {
        _api = new ApiClient(_cfg.api_base, Storage.LoadToken(), _cfg.gzip_requests);
        _vincular = _menu.Items.Add("Vincular este PC…", null, async (_, _) => await Emparejar());
        _menu.Items.Add("Ver datos recolectados", null, async (_, _) => await VerDatos());
        _menu.Items.Add("Salir", null, (_, _) => Salir());
        _icono = new NotifyIcon
        {
            Icon = Brand.Bandeja,
            Text = "NorviRia " + Collector.AgentVersion,
            ContextMenuStrip = _menu,
            Visible = true,
        };
        RefrescarMenu();
        Log.Info("Bandeja: icono creado");

        // El arranque corre ya dentro del bucle de mensajes, para que "No" pueda cerrar el agente.
        var arranque = new System.Windows.Forms.Timer { Interval = 1 };
        arranque.Tick += async (_, _) => { arranque.Dispose(); await Arrancar(); };
        arranque.Start();
    }

    private async Task Arrancar()
    {
        if (!PedirConsentimiento()) { Salir(); return; }
        if (Storage.LoadToken() == null) await Emparejar();
    }

    /// <summary>"Vincular este PC…" solo mientras no hay token.</summary>
    private void RefrescarMenu() => _vincular.Visible = Storage.LoadToken() == null;

    /// <summary>Una sola vez, antes de recoger o enviar nada.</summary>
    private bool PedirConsentimiento()
    {
        if (_cfg.consent) return true;
        var r = MessageBox.Show(
            "Antes de recoger o enviar nada, NorviRia necesita tu consentimiento.\n\n" +
            "Mientras esté abierto recoge y envía al servidor del torneo el hardware, los dispositivos y los drivers " +
            "de este PC, y el estado de su seguridad y del acceso remoto. Durante un torneo recoge además los " +
            "programas en ejecución y los equipos de tu red local.\n\n" +
            "Puedes retirar el consentimiento cuando quieras cerrando el agente (Salir).\n\n¿Aceptas?",
            "NorviRia — Consentimiento", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes)
        {
            Log.Info("Consentimiento rechazado: el agente se cierra sin recoger nada");
            return false;
        }
        _cfg.consent = true;
        _cfg.consent_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        _cfg.consent_version = VersionConsentimiento;
        Storage.SaveConfig(_cfg);
        Log.Info("Consentimiento aceptado (version " + VersionConsentimiento + ")");
        return true;
    }

    /// <summary>PairingForm hasta que el codigo se acepta o el jugador cancela.</summary>
    private async Task Emparejar()
    {
        while (Storage.LoadToken() == null)
        {
            string codigo;
            using (var f = new PairingForm(_cfg.api_base))
            {
                if (f.ShowDialog() != DialogResult.OK) { Log.Info("Vinculacion cancelada: el agente sigue sin vincular"); return; }
                codigo = f.Code;
                _cfg.api_base = f.ApiBase;
            }
            try
            {
                var perfil = await Vincular(codigo);
                var foto = await DescargarFoto(perfil?.avatar_url);
                using var w = new WelcomeForm(perfil!, foto!);
                w.ShowDialog();
            }
            catch (ApiException e)
            {
                MessageBox.Show("El servidor no ha aceptado el código:\n\n" + Detalle(e) + "\n\nVuelve a escribirlo o genera uno nuevo en la web.",
                    "NorviRia — Vincular este PC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception e)
            {
                MessageBox.Show("No se pudo conectar con el servidor:\n\n" + e.Message,
                    "NorviRia — Vincular este PC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>Cambia el codigo por el token del PC contra el servidor de _cfg.api_base, y guarda
    /// token y perfil.</summary>
    internal async Task<PerfilJugador?> Vincular(string codigo)
    {
        Storage.SaveConfig(_cfg);
        var huella = await Task.Run(Collector.MachineFingerprint);
        var api = new ApiClient(_cfg.api_base, null, _cfg.gzip_requests);
        var r = await api.PairClaim(codigo, huella, Collector.OsBuild() ?? "");
        Storage.SaveToken(r.device_token);
        api.SetToken(r.device_token);
        _api = api;
        _cfg.profile = r.profile;
        Storage.SaveConfig(_cfg);
        RefrescarMenu();
        Log.Info($"PC vinculado: token={Log.Redact(r.device_token)} jugador={r.profile?.username ?? "(sin perfil)"}");
        return r.profile;
    }

    /// <summary>El "detail" de la respuesta del servidor, o el cuerpo tal cual.</summary>
    private static string Detalle(ApiException e)
    {
        try { return JsonDocument.Parse(e.Body).RootElement.GetProperty("detail").GetString() ?? e.Body; }
        catch { return string.IsNullOrWhiteSpace(e.Body) ? "HTTP " + e.StatusCode : e.Body; }
    }

    /// <summary>Foto de perfil; null si no hay o no se puede descargar.</summary>
    private static async Task<Image?> DescargarFoto(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var datos = await http.GetByteArrayAsync(url);
            using var ms = new MemoryStream(datos);
            using var img = Image.FromStream(ms);
            return new Bitmap(img);
        }
        catch (Exception e) { Log.Warn("Foto de perfil no disponible: " + e.Message); return null; }
    }

    /// <summary>Recoge un snapshot como lo haria un reporte y se lo ensena al jugador.</summary>
    private async Task VerDatos()
    {
        bool torneo = _torneoActivo;
        var snap = await Task.Run(() => _collector.Build(_cfg, torneo));
        using var f = new SnapshotForm(snap, torneo);
        f.ShowDialog();
    }

    /// <summary>Salir es legitimo y queda registrado.</summary>
    private void Salir()
    {
        Log.Info("El jugador cerro el agente desde la bandeja");
        _icono.Visible = false;
        _icono.Dispose();
        ExitThread();
    }
}
