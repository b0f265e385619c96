// STAND-IN: este programa sustituye al backend de torneos, que no se puede tener aqui.
// Responde a las llamadas que hace ApiClient (src/ApiClient.cs) con las formas JSON de
// src/SchemaContract.cs y hace el trabajo real de cada una, con el estado en memoria:
// codigos de vinculacion, dispositivos con su token, sesiones con su cadena de nonces, y los
// reportes recibidos escritos en una carpeta. Solo escucha en 127.0.0.1.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorviRia.Stubs;

public sealed class Opciones
{
    public int Puerto { get; set; } = 5080;
    public int? Torneo { get; set; }
    public string? Ultima { get; set; }
    public string? Minima { get; set; }
    public string? Instalador { get; set; }
    public string Datos { get; set; } = Path.Combine(Path.GetTempPath(), "norviria-server");

    public static Opciones Leer(string[] args)
    {
        var o = new Opciones();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            var v = args[i + 1];
            switch (args[i])
            {
                case "--port": o.Puerto = int.Parse(v); break;
                case "--tournament": o.Torneo = int.Parse(v); break;
                case "--latest": o.Ultima = v; break;
                case "--min-version": o.Minima = v; break;
                case "--installer": o.Instalador = Path.GetFullPath(v); break;
                case "--data": o.Datos = v; break;
                default: throw new ArgumentException("opcion desconocida: " + args[i]);
            }
        }
        return o;
    }
}

public sealed class Servidor : IDisposable
{
    /// <summary>Letras y cifras que no se confunden entre si (sin 0/O ni 1/I/L).</summary>
    const string Alfabeto = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    const int LargoCodigo = 8;

    sealed class Codigo { public string username = "", gamertag = ""; public DateTime caduca; public bool usado; }
    sealed class Dispositivo { public int id; public string username = "", gamertag = "", machine_fp = "", agent_version = "", os_build = ""; }
    sealed class Sesion
    {
        public int id, reportes, uptime_s; public Dispositivo disp = null!; public string nonce = "";
        public int? torneo; public bool abierta = true; public string? motivo, agent_version; public bool? game_running;
    }

    readonly Opciones _o;
    readonly HttpListener _http = new();
    readonly object _gate = new();
    readonly Dictionary<string, Codigo> _codigos = new();
    readonly Dictionary<string, Dispositivo> _tokens = new();
    readonly Dictionary<int, Sesion> _sesiones = new();
    int _ultimoDisp, _ultimaSesion;

    /// <summary>Cuanto vive un codigo de vinculacion (5 minutos, lo que dice PairingForm).</summary>
    public TimeSpan VidaCodigo { get; set; } = TimeSpan.FromMinutes(5);
    public string Base => $"http://127.0.0.1:{_o.Puerto}";

    public Servidor(Opciones o)
    {
        _o = o;
        _http.Prefixes.Add(Base + "/");
    }

    public void Start()
    {
        Directory.CreateDirectory(_o.Datos);
        _http.Start();
        new Thread(() =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Atender(ctx));
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { try { _http.Close(); } catch { } }

    sealed class Fallo : Exception
    {
        public int Estado { get; }
        public Fallo(int estado, string detalle) : base(detalle) => Estado = estado;
    }

    void Atender(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url.AbsolutePath;
        int estado = 200;
        object? respuesta = null;
        byte[]? fichero = null;
        string tipo = "application/json", nota = "";
        try
        {
            if (req.HttpMethod == "GET" && path == "/avatar.png") (fichero, tipo) = (Recurso("avatar.png"), "image/png");
            else if (req.HttpMethod == "GET" && _o.Instalador != null && path == "/download/" + Path.GetFileName(_o.Instalador))
                (fichero, tipo) = (File.ReadAllBytes(_o.Instalador), "application/octet-stream");
            else if (req.HttpMethod == "GET" && path == "/api/verify/version") respuesta = Version();
            else if (req.HttpMethod != "POST") throw new Fallo(404, "no existe " + path);
            else
            {
                var cuerpo = JsonDocument.Parse(LeerCuerpo(req)).RootElement;
                respuesta = path switch
                {
                    "/api/verify/pair/code" => CrearCodigo(cuerpo),
                    "/api/verify/pair/claim" => Reclamar(cuerpo),
                    "/api/verify/session/start" => EmpezarSesion(Autenticar(req), cuerpo),
                    "/api/verify/report" => Reportar(Autenticar(req), cuerpo, out nota),
                    "/api/verify/heartbeat" => Latido(Autenticar(req), cuerpo),
                    "/api/verify/session/end" => TerminarSesion(Autenticar(req), cuerpo, out nota),
                    _ => throw new Fallo(404, "no existe " + path),
                };
            }
        }
        catch (Fallo f) { estado = f.Estado; respuesta = new { detail = f.Message }; }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or InvalidDataException)
        { estado = 400; respuesta = new { detail = "peticion mal formada: " + e.Message }; }
        catch (Exception e) { estado = 500; respuesta = new { detail = e.GetType().Name + ": " + e.Message }; }
        Console.WriteLine($"{req.HttpMethod} {path} {estado}{nota}");
        ctx.Response.StatusCode = estado;
        ctx.Response.KeepAlive = false;
        var datos = fichero ?? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(respuesta));
        ctx.Response.ContentType = tipo;
        ctx.Response.ContentLength64 = datos.Length;
        try { ctx.Response.OutputStream.Write(datos, 0, datos.Length); ctx.Response.Close(); }
        catch (Exception e) { Console.WriteLine($"{req.HttpMethod} {path}: no se pudo escribir la respuesta ({e.Message})"); }
    }

    static string LeerCuerpo(HttpListenerRequest req)
    {
        Stream s = req.InputStream;
        if (string.Equals(req.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            s = new GZipStream(s, CompressionMode.Decompress);
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    static byte[] Recurso(string nombre)
    {
        using var s = typeof(Servidor).Assembly.GetManifestResourceStream(nombre)!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    static byte[] AlAzar(int bytes)
    {
        var b = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return b;
    }

    static string Aleatorio(int bytes) => Hex(AlAzar(bytes));

    static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

    static string? Texto(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static int? Entero(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    Dispositivo Autenticar(HttpListenerRequest req)
    {
        var h = req.Headers["Authorization"];
        lock (_gate)
            if (h != null && h.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.TryGetValue(h.Substring(7), out var d))
                return d;
        throw new Fallo(401, "token de dispositivo ausente o no valido");
    }

    object Perfil(Dispositivo d) => new { username = d.username, gamertag = d.gamertag, avatar_url = Base + "/avatar.png" };

    /// <summary>Lo que hace el boton "Vincular mi PC" de la web.</summary>
    object CrearCodigo(JsonElement c)
    {
        var code = new string(AlAzar(LargoCodigo).Select(b => Alfabeto[b % Alfabeto.Length]).ToArray());
        var caduca = DateTime.UtcNow + VidaCodigo;
        lock (_gate)
            _codigos[code] = new Codigo { username = Texto(c, "username") ?? "", gamertag = Texto(c, "gamertag") ?? "", caduca = caduca };
        return new { code, expires_at = caduca.ToString("yyyy-MM-ddTHH:mm:ssZ") };
    }

    object Reclamar(JsonElement c)
    {
        var code = Texto(c, "code")?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(code)) throw new Fallo(400, "falta el código");
        lock (_gate)
        {
            if (!_codigos.TryGetValue(code!, out var k) || k.usado) throw new Fallo(404, "código desconocido o ya usado");
            if (DateTime.UtcNow >= k.caduca) throw new Fallo(410, "el código ha caducado; genera otro en la web");
            k.usado = true;
            var d = new Dispositivo
            {
                id = ++_ultimoDisp, username = k.username, gamertag = k.gamertag,
                machine_fp = Texto(c, "machine_fp") ?? "", agent_version = Texto(c, "agent_version") ?? "", os_build = Texto(c, "os_build") ?? "",
            };
            var token = Aleatorio(32);
            _tokens[token] = d;
            return new { device_id = d.id, device_token = token, profile = Perfil(d) };
        }
    }

    object EmpezarSesion(Dispositivo d, JsonElement c)
    {
        lock (_gate)
        {
            var s = new Sesion { id = ++_ultimaSesion, disp = d, nonce = Aleatorio(16), torneo = Entero(c, "tournament_id") ?? _o.Torneo };
            _sesiones[s.id] = s;
            return new { session_id = s.id, nonce = s.nonce, tournament_id = s.torneo, profile = Perfil(d) };
        }
    }

    /// <summary>La sesion tiene que ser del dispositivo y seguir abierta.</summary>
    Sesion SesionAbierta(Dispositivo d, JsonElement c)
    {
        if (Entero(c, "session_id") is not int id || !_sesiones.TryGetValue(id, out var s) || s.disp != d)
            throw new Fallo(409, "la sesion no es de este dispositivo");
        if (!s.abierta) throw new Fallo(409, "la sesion ya termino");
        return s;
    }

    object Reportar(Dispositivo d, JsonElement c, out string nota)
    {
        lock (_gate)
        {
            var s = SesionAbierta(d, c);
            if (Texto(c, "nonce") != s.nonce) throw new Fallo(409, "nonce incorrecto o ya usado");
            var fichero = Path.Combine(_o.Datos, $"session-{s.id}-{++s.reportes}.json");
            File.WriteAllText(fichero, c.GetProperty("payload").GetRawText());
            s.nonce = Aleatorio(16);
            nota = " -> " + fichero;
            return new { ok = true, tier = (string?)null, next_nonce = s.nonce };
        }
    }

    object Latido(Dispositivo d, JsonElement c)
    {
        lock (_gate)
        {
            var s = SesionAbierta(d, c);
            s.agent_version = Texto(c, "agent_version");
            s.game_running = c.TryGetProperty("game_running", out var g) && g.ValueKind is JsonValueKind.True or JsonValueKind.False ? g.GetBoolean() : null;
            s.uptime_s = Entero(c, "uptime_s") ?? 0;
            return new { ok = true };
        }
    }

    object TerminarSesion(Dispositivo d, JsonElement c, out string nota)
    {
        lock (_gate)
        {
            var s = SesionAbierta(d, c);
            s.abierta = false;
            s.motivo = Texto(c, "reason");
            nota = $" (sesion {s.id} cerrada: {s.motivo})";
            return new { ok = true };
        }
    }

    object Version()
    {
        if (_o.Ultima == null) return new { latest = "0.0.0", min_version = _o.Minima, url = (string?)null, sha256 = (string?)null, notes = (string?)null };
        string? sha = null, url = null;
        if (_o.Instalador != null)
        {
            using var sh = SHA256.Create();
            using var f = File.OpenRead(_o.Instalador);
            sha = Hex(sh.ComputeHash(f));
            url = Base + "/download/" + Path.GetFileName(_o.Instalador);
        }
        return new { latest = _o.Ultima, min_version = _o.Minima, url, sha256 = sha, notes = "NorviRia " + _o.Ultima };
    }
}

static class Program
{
    static void Main(string[] args)
    {
        var o = Opciones.Leer(args);
        using var s = new Servidor(o);
        s.Start();
        Console.WriteLine($"Stand-in del backend de torneos en {s.Base} (reportes en {o.Datos})");
        Thread.Sleep(Timeout.Infinite);
    }
}
