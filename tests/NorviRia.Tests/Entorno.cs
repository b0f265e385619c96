using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace NorviRia.Tests;

/// <summary>Arreglos comunes de las pruebas.</summary>
static class Entorno
{
    /// <summary>Antes de cualquier prueba: la carpeta de datos del agente va a una carpeta
    /// temporal (en Mono, ApplicationData sale de XDG_CONFIG_HOME), nunca al ~/.config real.</summary>
    [ModuleInitializer]
    internal static void Iniciar()
    {
        var dir = Path.Combine(Path.GetTempPath(), "norviria-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}
