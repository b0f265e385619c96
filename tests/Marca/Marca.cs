using System;
using System.IO;

/// <summary>Escribe "instalado" en el fichero de NORVIRIA_MARCA (o norviria-marca.txt en la carpeta temporal).</summary>
static class Marca
{
    static void Main()
    {
        var ruta = Environment.GetEnvironmentVariable("NORVIRIA_MARCA") ?? Path.Combine(Path.GetTempPath(), "norviria-marca.txt");
        File.WriteAllText(ruta, "instalado " + DateTime.UtcNow.ToString("o"));
    }
}
