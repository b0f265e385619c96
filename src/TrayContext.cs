namespace NorviRia;

/// <summary>
/// El agente en la bandeja del sistema: icono, menu del clic derecho y salida.
/// </summary>
public class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _icono;
    private readonly ContextMenuStrip _menu = new();
    private readonly AppConfig _cfg = Storage.LoadConfig();
    private readonly Collector _collector = new();
    /// <summary>Recoleccion ampliada (procesos y red local): apagada hasta que una sesion diga otra cosa.</summary>
    private bool _torneoActivo;

    public TrayContext()
    {
        _menu.Items.Add("Ver datos recolectados", null, async (_, _) => await VerDatos());
        _menu.Items.Add("Salir", null, (_, _) => Salir());
        _icono = new NotifyIcon
        {
            Icon = Brand.Bandeja,
            Text = "NorviRia " + Collector.AgentVersion,
            ContextMenuStrip = _menu,
            Visible = true,
        };
        Log.Info("Bandeja: icono creado");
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
