using System.Collections.Generic;

namespace NorviRia;

/// <summary>
/// Lleva la cuenta de cuanto recurso gasta el agente en cada ciclo.
///
/// RAZON (del verificador, 2026-07): el programa venia de hacer 750 llamadas corriendo como
/// SYSTEM, solo para sacar 5 IPs que no dicen quien controla la maquina, y aun asi 739 lineas
/// de log caian al disco cada minuto. Un agente que pesa es un agente que se mata por corrupcion
/// y se pierden todos los reportes del dia. Estas metricas sirven para comparar de verdad y no
/// a ojo.
///
/// NO es telemetria del jugador: solo NUESTROS procesos y NUESTRO agente, como el resto de la
/// huella (SA-14). Nada de otros procesos del usuario.
/// </summary>
internal static class Perf
{
    private const int MaxEnMemoria = 20;
    private static readonly object Gate = new();
    private static readonly List<PerfSample> Recientes = new();

    /// <summary>Medicion de un ciclo: cuanto tarda recolectar y cuanto toca la CPU en total.</summary>
    public static void Registrar(PerfSample s)
    {
        try
        {
            lock (Gate)
            {
                Recientes.Add(s);
                // Keeps the last 20 samples. Once the cap is exceeded, the oldest is removed from
                // the front.
                if (Recientes.Count > MaxEnMemoria) Recientes.RemoveAt(0);
            }
            // Logging happens outside the lock, so Perf's lock is never held while Log takes its
            // own.
            Log.Info($"Rendimiento: recoleccion={s.collect_ms}ms cpu={s.cpu_ms}ms " +
                     $"ram={s.ram_mb}MB envio_anterior={s.payload_kb}KB");
        }
        catch { }
    }

    public static List<PerfSample> Ultimas()
    {
        // Returns a copy, so callers cannot change the shared list.
        try { lock (Gate) return new List<PerfSample>(Recientes); }
        catch { return new List<PerfSample>(); }
    }
}
