using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace NorviRia;

/// <summary>
/// Autoactualización propia del agente. Cruza la versión que reporta el backend con la
/// local y, si toca, descarga el instalador, comprueba su sha256 contra el anunciado y lo
/// ejecuta.
///
/// El sha256 es la única garantía de que el binario es el que el equipo de soporte ha
/// publicado: la capa TLS lo protege en tránsito, pero si el host de entrega se ve
/// comprometido el hash impide que circule un instalador manipulado. Por eso no se sigue
/// jamás un enlace redactado a mano — la URL y el hash llegan juntos en el manifiesto.
/// </summary>
public static class Updater
{
    /// <summary>Resultado de un intento de actualización, con motivo apto para mostrárselo al técnico.</summary>
    /// <param name="Cancelado">El técnico cerró el progreso a mitad de descarga.</param>
    public sealed record ResultadoUpdate(bool Ok, string? Motivo, bool Cancelado = false)
    {
        public static ResultadoUpdate Bien() => new(true, null);
        public static ResultadoUpdate Mal(string motivo) => new(false, motivo);
        public static ResultadoUpdate Cancelo() => new(false, null, Cancelado: true);
    }

    /// <summary>Orden de dos versiones semver-light: negativo si <c>a</c> es más antigua que <c>b</c>.</summary>
    public static int Comparar(string a, string b)
    {
        // Each version becomes exactly three numbers: split on '.', '-' or '+', non-numeric pieces
        // count as 0, and missing parts are padded with 0. So "1.2" equals "1.2.0", and
        // "1.2.3-beta" compares as 1.2.3 with the suffix dropped after the third part.
        static int[] Partes(string s) =>
            s.Trim().Split('.', '-', '+')
             .Select(x => int.TryParse(x, out var n) ? n : 0)
             .Concat(new[] { 0, 0, 0 })
             .Take(3).ToArray();

        // Example: Comparar("1.10.0", "1.9.5") is positive because 10 > 9 compares as integers,
        // not as text.
        var pa = Partes(a);
        var pb = Partes(b);
        for (var i = 0; i < 3; i++)
            if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
        return 0;
    }

    /// <summary>¿El manifiesto anuncia una versión superior a la instalada?</summary>
    public static bool HayNueva(VersionResponse v)
        => !string.IsNullOrWhiteSpace(v.latest) && Comparar(v.latest, Collector.AgentVersion) > 0;

    /// <summary>¿La instalada está por debajo del mínimo indicado por el servidor?</summary>
    public static bool Obligatoria(VersionResponse v)
        => !string.IsNullOrWhiteSpace(v.min_version) && Comparar(Collector.AgentVersion, v.min_version) < 0;

    /// <summary>sha256 de un fichero, streaming para no cargar el instalador entero en memoria.</summary>
    private static string Sha256Fichero(string ruta)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(ruta);
        // Lowercase hex, so the manifest value is lowercased before the ordinal comparison and
        // either case is accepted from the server.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Descarga el instalador, lo verifica y, solo si el hash cuadra, lo ejecuta.
    /// Devuelve un resultado fallido en cualquier fallo: un actualizador que se traga los errores
    /// deja a un técnico pegado en una versión vieja sin enterarse.
    /// </summary>
    /// <param name="v">Manifiesto ya obtenido del backend.</param>
    /// <param name="progreso">bytes recibidos / total (total puede ser null) para barra y etiqueta.</param>
    /// <param name="fase">Texto de la fase en curso ("Descargando…", "Comprobando…", "Abriendo…").</param>
    /// <param name="ct">Cancelación: el técnico puede cerrar el progreso a mitad de descarga.</param>
    public static async Task<ResultadoUpdate> DescargarYLanzar(
        VersionResponse v,
        IProgress<(long recibidos, long? total)>? progreso,
        Action<string>? fase,
        CancellationToken ct)
    {
        // Without a hash there is nothing to check the binary against, so a missing url is handled
        // the same way: nothing is downloaded.
        if (string.IsNullOrWhiteSpace(v.url) || string.IsNullOrWhiteSpace(v.sha256))
        {
            Log.Error("Actualizacion: el manifiesto no trae url o sha256; no se descarga nada");
            return ResultadoUpdate.Mal("El servidor no ha publicado la dirección de descarga o su huella de verificación. No es un problema de tu equipo: hay que corregirlo en el servidor.");
        }

        // The file name depends on v.latest, so a retry of the same version overwrites the earlier
        // download in the temp folder.
        var destino = Path.Combine(Path.GetTempPath(), "NorviRia-Setup-" + v.latest + ".exe");
        try
        {
            Log.Info("Actualizacion: descargando " + v.latest + " desde " + v.url);
            fase?.Invoke("Descargando la actualización…");
            await ApiClient.Descargar(v.url, destino, progreso, ct);

            fase?.Invoke("Comprobando que el archivo es auténtico…");
            // Hashing runs off the calling thread so a large installer does not block the progress
            // UI. The token only stops the work from starting, not a hash already underway.
            var hash = await Task.Run(() => Sha256Fichero(destino), ct);
            if (!hash.Equals(v.sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                Log.Error("Actualizacion ABORTADA: sha256 no coincide. esperado=" + v.sha256 + " obtenido=" + hash);
                // A file that fails the check is removed so it cannot be launched by hand later.
                try { File.Delete(destino); } catch { /* ya no existía */ }
                return ResultadoUpdate.Mal(
                    "El archivo descargado no coincide con la huella que publica el servidor, así que no se ha ejecutado.\n\n" +
                    "Suele ser una descarga cortada a medias: vuelve a intentarlo. Si se repite, avisa a Elbetix Grounds — puede que el archivo publicado y su huella no estén sincronizados.");
            }

            // Only a 16-character prefix of the hash goes to the log, enough to tell builds apart.
            Log.Info("Actualizacion: sha256 verificado (" + hash[..16] + "…), lanzando instalador");
            fase?.Invoke("Abriendo el instalador…");
            // Shell execution lets Windows handle the .exe, including any elevation prompt.
            // Success here only means the launch was started, not that the install finished.
            Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true });
            return ResultadoUpdate.Bien();
        }
        catch (OperationCanceledException)
        {
            // El técnico cerró el progreso: no es un fallo, y no se instala nada.
            Log.Info("Actualizacion cancelada por el usuario");
            // Cancellation may come mid-download, leaving a partial file, so it is deleted.
            try { File.Delete(destino); } catch { /* nada que limpiar */ }
            return ResultadoUpdate.Cancelo();
        }
        catch (HttpRequestException ex)
        {
            Log.Error($"Actualizacion fallo (red): {ex}");
            return ResultadoUpdate.Mal("No se pudo descargar el archivo.\n\n" + ex.Message +
                                       "\n\nComprueba tu conexión y vuelve a intentarlo desde el menú del icono.");
        }
        catch (Exception ex)
        {
            Log.Error($"Actualizacion fallo: {ex}");
            // Catch-all so every failure returns a result with a reason instead of throwing to the
            // caller.
            return ResultadoUpdate.Mal(ex.GetType().Name + ": " + ex.Message);
        }
    }
}
