using System;
using System.Windows.Forms;
using NorviRia;

namespace NorviRia;

/// <summary>
/// Agente de NorviRia para Windows (.NET 8, WinForms, tray).
///
/// Decision del verificador (2026-07): corre en la BANDEJA DEL SISTEMA y NO como servicio de
/// Windows. Un servicio incrustado rompe el control manual: si el jugador o el equipo quieren
/// apagarlo para un partido o por estabilidad, Windows lo reinicia a los segundos y el
/// programa pelea contra el usuario. Con tray-only, salir es legítimo y queda registrado, y el
/// CONSENTIMIENTO sigue siendo informado y revocable durante toda la participación.
///
/// Los datos van a Storage, que elige una carpeta que el usuario normal puede leer, y no al
/// %APPDATA% del jugador, que no sirve cuando el agente corre como SYSTEM.
/// </summary>
internal static class Program
{
    /// <summary>
    /// WinForms requires an STA thread for the tray icon and message loop.
    /// </summary>
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // This line is logged before the tray starts, so a failure during startup still leaves a
        // version line in the memory log.
        Log.Info($"===== NorviRia {Collector.AgentVersion} arrancando =====");
        // Blocks until the tray context exits. Main returns only when the agent quits.
        Application.Run(new TrayContext());
    }
}

/// <summary>
/// Lo que el SDK de .NET 8 genera para WinForms y net48 no trae: estilos visuales y
/// dibujo de texto GDI+ desactivado por defecto.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
