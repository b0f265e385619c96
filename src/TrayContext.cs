namespace NorviRia;

/// <summary>
/// El agente en la bandeja del sistema: icono, menu del clic derecho y salida.
/// </summary>
public class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _icono;
    private readonly ContextMenuStrip _menu = new();

    public TrayContext()
    {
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

    /// <summary>Salir es legitimo y queda registrado.</summary>
    private void Salir()
    {
        Log.Info("El jugador cerro el agente desde la bandeja");
        _icono.Visible = false;
        _icono.Dispose();
        ExitThread();
    }
}
