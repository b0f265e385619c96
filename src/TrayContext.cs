using System.Diagnostics;
using System.Text.Json;

namespace NorviRia;

/// <summary>Lo que el panel ensena del estado del agente.</summary>
public sealed record EstadoAgente(bool Vinculado, PerfilJugador? Perfil, int? SesionId, bool TorneoActivo,
    DateTime? UltimoReporte, string? UltimoTier, string? UltimoError);

/// <summary>
/// El agente en la bandeja del sistema: pide el consentimiento, vincula el PC con la cuenta
/// del jugador, mantiene la sesion de monitorizacion con el backend (un reporte al momento y
/// luego cada minuto, latidos entre medias) y ofrece el menu del clic derecho.
/// </summary>
public class TrayContext : ApplicationContext
{
    /// <summary>Version del texto de consentimiento que acepta el jugador.</summary>
    private const string VersionConsentimiento = "1";
    /// <summary>Un latido cada 15 s; cada cuarto tic es un reporte (60 s).</summary>
    private const int SegundosLatido = 15, LatidosPorReporte = 4;

    private readonly NotifyIcon _icono;
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripItem _vincular;
    private readonly AppConfig _cfg = Storage.LoadConfig();
    private readonly Collector _collector = new();
    private ApiClient _api;
    /// <summary>Recoleccion ampliada (procesos y red local): apagada hasta que una sesion diga otra cosa.</summary>
    private bool _torneoActivo;
    private readonly DateTime _inicio = DateTime.UtcNow;
    private readonly System.Windows.Forms.Timer _reloj = new() { Interval = SegundosLatido * 1000 };
    private int _tics;
    private bool _ocupado;
    /// <summary>Sesion abierta y el nonce que toca enviar; null sin sesion.</summary>
    private SessionStartResponse? _sesion;
    private string _nonce = "";
    /// <summary>Se cancela al salir: corta una descarga de actualizacion en curso.</summary>
    private readonly CancellationTokenSource _cierre = new();
    private DateTime? _ultimoReporte;
    private string? _ultimoTier, _ultimoError;
    private DashboardForm? _panel;

    public TrayContext()
    {
        _api = new ApiClient(_cfg.api_base, Storage.LoadToken(), _cfg.gzip_requests);
        _menu.Items.Add("Abrir panel", null, (_, _) => AbrirPanel());
        _vincular = _menu.Items.Add("Vincular este PC…", null, async (_, _) => await Emparejar());
        _menu.Items.Add("Ver datos recolectados", null, async (_, _) => await VerDatos());
        _menu.Items.Add("Buscar actualizaciones", null, async (_, _) => await BuscarActualizacion(alArrancar: false));
        _menu.Items.Add("Salir", null, async (_, _) => await Salir());
        _icono = new NotifyIcon
        {
            Icon = Brand.Bandeja,
            Text = "NorviRia " + Collector.AgentVersion,
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _icono.DoubleClick += (_, _) => AbrirPanel();
        RefrescarMenu();
        Log.Info("Bandeja: icono creado");
        _reloj.Tick += async (_, _) => await Tic();

        // El arranque corre ya dentro del bucle de mensajes, para que "No" pueda cerrar el agente.
        var arranque = new System.Windows.Forms.Timer { Interval = 1 };
        arranque.Tick += async (_, _) => { arranque.Dispose(); await Arrancar(); };
        arranque.Start();
    }

    private async Task Arrancar()
    {
        if (!PedirConsentimiento()) { await Salir("El jugador no dio su consentimiento"); return; }
        if (await BuscarActualizacion(alArrancar: true)) return;
        if (Storage.LoadToken() == null) await Emparejar();
        else await Monitorizar();
    }

    /// <summary>Con PC vinculado y consentimiento: un reporte ya y el reloj en marcha.</summary>
    private async Task Monitorizar()
    {
        if (!_cfg.consent || Storage.LoadToken() == null) return;
        _reloj.Start();
        await Ciclo();
    }

    private async Task Tic()
    {
        if (_ocupado) return;
        _ocupado = true;
        try
        {
            if (++_tics % LatidosPorReporte == 0) await Ciclo();
            else if (_sesion != null) await Latido();
        }
        finally { _ocupado = false; }
    }

    /// <summary>Un reporte: abre sesion si no la hay, recoge, mide y envia con el nonce de la cadena.</summary>
    internal async Task Ciclo()
    {
        try
        {
            if (_sesion == null)
            {
                _sesion = await _api.SessionStart(null, null);
                _nonce = _sesion.nonce;
                _torneoActivo = _sesion.tournament_id != null || _cfg.tournament_test_mode;
                Log.Info($"Sesion {_sesion.session_id} abierta: torneo={_sesion.tournament_id?.ToString() ?? "ninguno"} ampliada={_torneoActivo}");
            }
            var sesion = _sesion;
            bool torneo = _torneoActivo;
            using var yo = Process.GetCurrentProcess();
            var cpu = yo.TotalProcessorTime;
            var reloj = Stopwatch.StartNew();
            var snap = await Task.Run(() => _collector.Build(_cfg, torneo));
            reloj.Stop();
            yo.Refresh();
            snap.identity.tournament_id = sesion.tournament_id;
            Perf.Registrar(new PerfSample
            {
                at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                collect_ms = (int)reloj.ElapsedMilliseconds,
                cpu_ms = (int)(yo.TotalProcessorTime - cpu).TotalMilliseconds,
                ram_mb = yo.WorkingSet64 / (1024 * 1024),
                payload_kb = _api.UltimoEnvioKb,
                interval_s = SegundosLatido * LatidosPorReporte,
            });
            snap.perf = Perf.Ultimas();
            var r = await _api.Report(sesion.session_id, _nonce, snap);
            _nonce = r.next_nonce;
            (_ultimoReporte, _ultimoTier, _ultimoError) = (DateTime.Now, r.tier, null);
        }
        catch (Exception e) { Fallo(e); }
    }

    private async Task Latido()
    {
        try { await _api.Heartbeat(_sesion!.session_id, Collector.GameRunningRapido(), (int)(DateTime.UtcNow - _inicio).TotalSeconds); }
        catch (ApiException e) when (e.StatusCode == 401) { Fallo(e); }
        catch { /* ApiClient ya lo registro */ }
    }

    /// <summary>Un 401 es un token que ya no vale: el PC vuelve a quedar sin vincular. Cualquier
    /// otro fallo (ya registrado por ApiClient) rompe la cadena de nonces: el siguiente ciclo abre
    /// otra sesion.</summary>
    private void Fallo(Exception e)
    {
        _sesion = null;
        _torneoActivo = false;
        _ultimoError = $"{DateTime.Now:HH:mm:ss} {e.Message}";
        if (e is ApiException { StatusCode: 401 })
        {
            Log.Warn("El servidor ya no acepta el token de este PC: queda sin vincular");
            Storage.ClearToken();
            _reloj.Stop();
            RefrescarMenu();
        }
        else if (e is not ApiException) Log.Error("Ciclo de reporte fallo: " + e.Message);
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

    /// <summary>Cruza la version con el manifiesto del backend. Obligatoria al arrancar: se
    /// actualiza sin preguntar; si solo hay una nueva, se pregunta. true si el agente se cierra
    /// para instalarla.</summary>
    private async Task<bool> BuscarActualizacion(bool alArrancar)
    {
        VersionResponse v;
        try { v = await _api.GetVersion(); }
        catch (Exception e)
        {
            Log.Warn("No se pudo consultar la version publicada: " + e.Message);
            if (!alArrancar)
                MessageBox.Show("No se pudo consultar si hay una versión nueva:\n\n" + e.Message,
                    "NorviRia — Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!Updater.Obligatoria(v))
        {
            if (!Updater.HayNueva(v))
            {
                Log.Info($"Actualizacion: {Collector.AgentVersion} esta al dia (publicada {v.latest})");
                if (!alArrancar)
                    MessageBox.Show($"NorviRia {Collector.AgentVersion} está al día: no hay ninguna versión más nueva.",
                        "NorviRia — Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            var r = MessageBox.Show($"Hay una versión nueva de NorviRia: {v.latest} (tienes {Collector.AgentVersion}).\n\n" +
                (string.IsNullOrWhiteSpace(v.notes) ? "" : v.notes + "\n\n") + "¿Quieres instalarla ahora?",
                "NorviRia — Actualizaciones", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return false;
        }
        else Log.Info($"Actualizacion obligatoria: {Collector.AgentVersion} esta por debajo de la minima {v.min_version}");

        using var f = new UpdateForm(v, _cierre.Token);
        f.ShowDialog();
        if (f.Ok) { await Salir("El agente se cierra para instalar la versión " + v.latest); return true; }
        if (!f.Cancelado)
            MessageBox.Show(f.Motivo, "NorviRia — Actualización no instalada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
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
                using (var w = new WelcomeForm(perfil!, foto!)) w.ShowDialog();
                await Monitorizar();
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

    internal EstadoAgente Estado => new(Storage.LoadToken() != null, _cfg.profile, _sesion?.session_id,
        _sesion != null && _torneoActivo, _ultimoReporte, _ultimoTier, _ultimoError);

    /// <summary>Un solo panel: si ya esta abierto, se trae al frente.</summary>
    private void AbrirPanel()
    {
        if (_panel is { IsDisposed: false }) { _panel.Activate(); return; }
        _panel = new DashboardForm(Estado);
        _panel.Show();
    }

    /// <summary>Recoge un snapshot como lo haria un reporte y se lo ensena al jugador.</summary>
    private async Task VerDatos()
    {
        bool torneo = _torneoActivo;
        var snap = await Task.Run(() => _collector.Build(_cfg, torneo));
        snap.identity.tournament_id = _sesion?.tournament_id;
        using var f = new SnapshotForm(snap, torneo);
        f.ShowDialog();
    }

    /// <summary>Salir es legitimo y queda registrado: cierra la sesion abierta con su motivo.</summary>
    internal async Task Salir(string motivo = "El jugador cerró el agente desde la bandeja")
    {
        _reloj.Stop();
        _cierre.Cancel();
        Log.Info("Cierre del agente: " + motivo);
        if (_sesion != null)
        {
            try
            {
                await _api.SessionEnd(_sesion.session_id, motivo);
                Log.Info($"Sesion {_sesion.session_id} cerrada en el servidor");
            }
            catch { /* ApiClient ya lo registro */ }
            _sesion = null;
        }
        _icono.Visible = false;
        _icono.Dispose();
        ExitThread();
    }
}
