using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorviRia;

/// <summary>
/// Log de diagnostico local (SA-15). Nunca se envia al backend. Cada mensaje debe redactar
/// los secretos antes de llegar aqui.
///
/// Destino: EN MEMORIA por defecto. El agente corre como SYSTEM por un minuto y muere sin
/// dejar rastro; un archivo colgado de SYSTEM indica que esta corriendo algo y hace un
/// poco mas visible a la persona que cierra atochando la tarea.
///
/// A disco solo con la variable NORVIRIA_DIAG=1, para una reproduccion controlada.
///
/// Por que esto y no un archivo en %ProgramData%: un agente elevado no escribe contraparte
/// a nombre del jugador (SA-17).
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly Queue<string> Reciente = new();
    /// <summary>
    /// Caps the in-memory tail at 500 lines. Once a line past the cap is queued, the oldest lines
    /// are dropped until 500 remain.
    /// </summary>
    private const int MaxEnMemoria = 500;

    // Disco es SOLO para reproduccion local (NORVIRIA_DIAG=1 en un build de desarrollo,
    // donde el error viene de una maquina distinta y hay que recoger la traza). En produccion
    // el agente corre como SYSTEM en maquinas de terceros, y un archivo colgado ahi indica
    // que esta corriendo algo: la persona va a querer cerrarlo atochando la tarea, que es
    // justo el manejo indebido que el diseno tiene que evitar (design doc 07, S9).
    private static readonly bool ADisco = Environment.GetEnvironmentVariable("NORVIRIA_DIAG") == "1";

    private static string LogPath => Path.Combine(Storage.DataDir, "log.txt");
    private static string OldPath => Path.Combine(Storage.DataDir, "log.old.txt");
    private const long MaxBytes = 1 * 1024 * 1024;

    /// <summary>
    /// The static constructor runs once, before the first Info, Warn, Error or Ultimas call.
    /// Outside diag mode it clears files left on disk by an earlier run before anything new is
    /// logged.
    /// </summary>
    static Log()
    {
        if (!ADisco)
        {
            // Sin este borrado, un log escrito en una ejecucion con NORVIRIA_DIAG=1
            // (cualquiera, de cualquier cuenta) queda en ProgramData para siempre y quien
            // lee el reporte lo nota, sea de quien sea.
            BorrarRastroPrevio();
        }
    }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    /// <summary>Deja evidencia de QUE se uso sin guardar el secreto: largo + primeros 4 caracteres.</summary>
    public static string Redact(string? secret)
    {
        // Null and empty both map to "(vacio)", so the log cannot tell them apart.
        if (string.IsNullOrEmpty(secret)) return "(vacio)";
        // For example, "abcdef" gives "len=6 pre=abcd". A secret shorter than 4 characters is
        // printed whole, for example "ab" gives "len=2 pre=ab".
        return $"len={secret!.Length} pre={secret[..Math.Min(4, secret.Length)]}";
    }

    /// <summary>Ultimas lineas, para la venta del Dashboard (S4). Sirve tanto si hay disco
    /// (caen al subir el log completo) como si no: es el rastro que queda durante la corrida.</summary>
    public static string[] Ultimas()
    {
        try
        {
            // Copies the queue under the lock, so the caller gets a snapshot that later writes
            // cannot change.
            lock (Gate) return Reciente.ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    private static void Write(string level, string msg)
    {
        try
        {
            // The timestamp is UTC with a literal Z, so lines from different machines sort the
            // same way.
            string linea = $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}Z [{level}] {msg}";
            lock (Gate)
            {
                Reciente.Enqueue(linea);
                while (Reciente.Count > MaxEnMemoria) Reciente.Dequeue();
                // Every line reaches the memory queue before this check, so Ultimas works whether
                // or not disk logging is on.
                if (!ADisco) return;

                Directory.CreateDirectory(Storage.DataDir);
                // Rotation runs before the append. The file can therefore grow past MaxBytes by at
                // most one line before it is rotated on the next write.
                Rotate();
                File.AppendAllText(LogPath, linea + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { /* un log roto no tumba el agente */ }
    }

    private static void Rotate()
    {
        try
        {
            var fi = new FileInfo(LogPath);
            // MaxBytes is 1 MiB (1048576 bytes). With the one .old copy, disk use stays at about 2
            // MiB.
            if (!fi.Exists || fi.Length < MaxBytes) return;
            // The old copy is deleted first because File.Move throws when the destination already
            // exists.
            if (File.Exists(OldPath)) File.Delete(OldPath);
            File.Move(LogPath, OldPath);
        }
        catch { }
    }

    private static void BorrarRastroPrevio()
    {
        // Each delete has its own try, so a failure on the first file does not stop the attempt on
        // the second.
        try { if (File.Exists(LogPath)) File.Delete(LogPath); } catch { }
        try { if (File.Exists(OldPath)) File.Delete(OldPath); } catch { }
    }
}
