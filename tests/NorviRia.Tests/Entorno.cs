using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// Las pruebas comparten variables de entorno (WMI_DATA) y el log del agente: una a una.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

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
        // Sin bucle de mensajes en las pruebas: los await del agente no vuelven al hilo de WinForms.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    /// <summary>Escribe los datos de WMI de la prueba y apunta WMI_DATA a ellos.</summary>
    public static void Wmi(object datos)
    {
        var f = Path.GetTempFileName();
        File.WriteAllText(f, System.Text.Json.JsonSerializer.Serialize(datos));
        Environment.SetEnvironmentVariable("WMI_DATA", f);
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

/// <summary>El stand-in del backend arrancado en un puerto libre, con su carpeta de datos propia.</summary>
sealed class Backend : IDisposable
{
    public readonly string Datos = Path.Combine(Path.GetTempPath(), "norviria-datos-" + Guid.NewGuid().ToString("N"));
    public readonly Stubs.Servidor Servidor;
    public string Base => Servidor.Base;

    public Backend(Stubs.Opciones? o = null)
    {
        o ??= new Stubs.Opciones();
        o.Puerto = Entorno.PuertoLibre();
        o.Datos = Datos;
        Servidor = new Stubs.Servidor(o);
        Servidor.Start();
    }

    /// <summary>Lo que hace el boton "Vincular mi PC" de la web.</summary>
    public string NuevoCodigo(string usuario = "ana")
    {
        using var http = new HttpClient();
        var r = http.PostAsync(Base + "/api/verify/pair/code",
            new StringContent($"{{\"username\":\"{usuario}\",\"gamertag\":\"{usuario}#7\"}}")).Result;
        return System.Text.Json.JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("code").GetString()!;
    }

    /// <summary>Un ApiClient ya vinculado con un codigo nuevo.</summary>
    public async Task<ApiClient> Vinculado(bool gzip = false)
    {
        var api = new ApiClient(Base, null, gzip);
        api.SetToken((await api.PairClaim(NuevoCodigo(), "huella", "26200.1")).device_token);
        return api;
    }

    public void Dispose() => Servidor.Dispose();
}
