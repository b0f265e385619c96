using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorviRia;

/// <summary>Error de la API con el cuerpo de la respuesta, para mostrar detalle útil.</summary>
public class ApiException : Exception
{
    public int StatusCode { get; }
    public string Body { get; }
    public ApiException(int status, string body) : base($"HTTP {status}: {body}")
    { StatusCode = status; Body = body; }
}

/// <summary>
/// Cliente HTTP de la API del agente.
/// </summary>
public class ApiClient
{
    private readonly string _base;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private string? _token;
    private readonly bool _gzip;

    /// <summary>
    /// Null properties are left out of the JSON, so a null tournament_id or match_id never appears
    /// in the body.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Comprime el JSON en un stream gzip en memoria.</summary>
    private static byte[] Comprimir(string json)
    {
        var entrada = Encoding.UTF8.GetBytes(json);
        using var salida = new MemoryStream();
        // The stream is left open and disposed in its own block, so the gzip footer is flushed
        // into the memory stream before ToArray reads it.
        using (var gz = new GZipStream(salida, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(entrada, 0, entrada.Length);
        return salida.ToArray();
    }

    /// <summary>Tamaño del JSON del último POST /report, antes de comprimir,
    /// en KB redondeados.</summary>
    public int UltimoEnvioKb { get; private set; }

    public ApiClient(string baseUrl, string? token, bool gzip = false)
    { _base = baseUrl.TrimEnd('/'); _token = token; _gzip = gzip; }

    public void SetToken(string token) => _token = token;

    private async Task<T> Post<T>(string path, object body, bool auth)
    {
        // The body is serialized once and reused for measuring, logging and sending.
        var json = JsonSerializer.Serialize(body, OpcionesJson);
        // Solo se mide el envío real del snapshot.
        if (path.EndsWith("/report", StringComparison.Ordinal))
            UltimoEnvioKb = (int)Math.Round(json.Length / 1024.0);
        HttpContent content;
        // Solo merece la pena comprimir si el cuerpo supera los 4 KB;
        // por debajo el coste del gzip (cabecera + dict) supera el ahorro.
        if (_gzip && json.Length > 4096)
        {
            var gz = Comprimir(json);
            content = new ByteArrayContent(gz);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            content.Headers.ContentEncoding.Add("gzip");
            Log.Info($"gzip {json.Length/1024.0:F1} KB -> {gz.Length/1024.0:F1} KB " +
                     $"({100 - gz.Length*100/json.Length}% menos)");
        }
        else
        {
            content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        // Request explícita (no PostAsync de azúcar): así las cabeceras de esta
        // llamada son nuestras y nunca se filtran a otra cuando compartamos cliente.
        using var req = new HttpRequestMessage(HttpMethod.Post, _base + path) { Content = content };
        // With no token set, an authenticated call still goes out, just without an Authorization
        // header.
        if (auth && _token != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // The token is only logged in redacted form.
        Log.Info($"POST {path} auth={(auth && _token != null ? Log.Redact(_token) : "no")} " +
                 $"envio={json.Length/1024.0:F1} KB");
        // Transport failures are logged and rethrown unchanged. An ApiException passes through
        // without being logged a second time.
        try
        {
            using var res = await _http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            { Log.Error($"POST {path} -> {(int)res.StatusCode} body={text}"); throw new ApiException((int)res.StatusCode, text); }
            Log.Info($"POST {path} -> {(int)res.StatusCode} ({text.Length} bytes)");
            // If the body is the JSON literal null, the result is null despite the non-null
            // assertion.
            return JsonSerializer.Deserialize<T>(text, OpcionesJson)!;
        }
        catch (Exception ex) when (ex is not ApiException)
        { Log.Error($"POST {path} fallo de transporte: {ex.GetType().Name}: {ex.Message}"); throw; }
    }

    /// <summary>Intercambia el código de emparejamiento por el token de la máquina.</summary>
    public Task<PairClaimResponse> PairClaim(string code, string machineFp, string osBuild) =>
        Post<PairClaimResponse>("/api/verify/pair/claim",
            new { code, machine_fp = machineFp, agent_version = Collector.AgentVersion, os_build = osBuild },
            auth: false);

    public Task<SessionStartResponse> SessionStart(int? tournamentId, int? matchId) =>
        Post<SessionStartResponse>("/api/verify/session/start",
            new { tournament_id = tournamentId, match_id = matchId }, auth: true);

    public Task<ReportResponse> Report(int sessionId, string nonce, Snapshot payload) =>
        Post<ReportResponse>("/api/verify/report",
            new { session_id = sessionId, nonce, report_type = "snapshot", payload }, auth: true);

    public Task<Dictionary<string, object?>> Heartbeat(int sessionId, bool? gameRunning, int uptimeS) =>
        Post<Dictionary<string, object?>>("/api/verify/heartbeat", new
        {
            session_id = sessionId, agent_version = Collector.AgentVersion,
            game_running = gameRunning, uptime_s = uptimeS,
        }, auth: true);

    public Task<Dictionary<string, object?>> SessionEnd(int sessionId, string reason) =>
        Post<Dictionary<string, object?>>("/api/verify/session/end", new
        {
            session_id = sessionId, reason,
        }, auth: true);

    /// <summary>
    /// This call sends no Authorization header and does not go through Post, so it is not logged on
    /// success.
    /// </summary>
    public async Task<VersionResponse> GetVersion()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _base + "/api/verify/version");
        using var res = await _http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        { Log.Error($"GET /api/verify/version -> {(int)res.StatusCode} body={text}"); throw new ApiException((int)res.StatusCode, text); }
        return JsonSerializer.Deserialize<VersionResponse>(text, OpcionesJson)!;
    }

    /// <summary>Descarga la URL a un fichero local en streaming, informando del
    /// progreso (bytes leídos y total, si se conoce).</summary>
    public static async Task Descargar(string url, string destino,
        IProgress<(long leido, long? total)>? progreso, CancellationToken ct)
    {
        // El cliente de descarga vive lo que dura la descarga y nada más.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // Reading only the headers first lets the body stream to disk without being buffered whole
        // in memory.
        using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // This is null when the server sends no Content-Length, and the progress total stays null.
        var total = res.Content.Headers.ContentLength;
        using (var origen = await res.Content.ReadAsStreamAsync(ct))
        using (var fichero = File.Create(destino))
        {
            var buffer = new byte[81920];
            long leidoTotal = 0;
            // Reporting 0 first lets the UI show the total before the first chunk arrives.
            progreso?.Report((0, total));
            int leido;
            while ((leido = await origen.ReadAsync(buffer, ct)) > 0)
            {
                // Only the bytes read in this pass are written, never the whole buffer.
                await fichero.WriteAsync(buffer.AsMemory(0, leido), ct);
                leidoTotal += leido;
                progreso?.Report((leidoTotal, total));
            }
        }
    }
}
