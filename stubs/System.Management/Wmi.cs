// STAND-IN: sustituye a WMI (System.Management), que es un servicio de Windows y que en Mono
// lanza NotImplementedException en cada consulta. Responde desde el fichero JSON que nombra la
// variable de entorno WMI_DATA: espacios de nombres ("root\cimv2", "root\SecurityCenter2", ...)
// que contienen clases que contienen listas de instancias, cada una un mapa de propiedad a
// valor. Evalua "SELECT * | p1,p2,... FROM Clase [WHERE Prop=valor]". Solo tiene los miembros
// que llama el agente (src/Collector.cs).
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string mensaje) : base(mensaje) { }
}

public class ManagementScope
{
    internal string Espacio { get; }

    public ManagementScope(string path)
    {
        // "\\.\root\cimv2" y "root\cimv2" nombran el mismo espacio de la maquina local.
        Espacio = Regex.Replace(path, @"^\\\\[^\\]+\\", "");
    }

    /// <summary>Falla si el fichero no tiene el espacio de nombres.</summary>
    public void Connect() => Datos.Espacio(Espacio);
}

public class ObjectQuery
{
    public string QueryString { get; }
    public ObjectQuery(string query) => QueryString = query;
}

public class ManagementObject
{
    private readonly Dictionary<string, object?> _props;
    private readonly HashSet<string>? _seleccion;

    internal ManagementObject(Dictionary<string, object?> props, HashSet<string>? seleccion)
    { _props = props; _seleccion = seleccion; }

    /// <summary>Como WMI: una propiedad fuera del SELECT da "Not found"; una seleccionada que la
    /// instancia no trae vale null.</summary>
    public object? this[string propiedad]
    {
        get
        {
            if (_seleccion != null && !_seleccion.Contains(propiedad)) throw new ManagementException("Not found: " + propiedad);
            return _props.TryGetValue(propiedad, out var v) ? v : null;
        }
    }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> _objetos;
    internal ManagementObjectCollection(List<ManagementObject> objetos) => _objetos = objetos;
    public int Count => _objetos.Count;
    public IEnumerator GetEnumerator() => _objetos.GetEnumerator();
    public void Dispose() { }
}

public class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Sql = new(
        @"^\s*SELECT\s+(?<props>\*|[\w\s,]+?)\s+FROM\s+(?<clase>\w+)(\s+WHERE\s+(?<prop>\w+)\s*=\s*(?<valor>'[^']*'|""[^""]*""|[\w.+-]+))?\s*$",
        RegexOptions.IgnoreCase);

    private readonly ManagementScope _scope;
    private readonly ObjectQuery _query;

    public ManagementObjectSearcher(string query) : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(query)) { }

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { _scope = scope; _query = query; }

    public ManagementObjectCollection Get()
    {
        var m = Sql.Match(_query.QueryString);
        if (!m.Success) throw new ManagementException("Invalid query: " + _query.QueryString);
        var clases = Datos.Espacio(_scope.Espacio);
        var clase = m.Groups["clase"].Value;
        if (!clases.TryGetValue(clase, out var instancias)) throw new ManagementException("Invalid class: " + clase);

        var props = m.Groups["props"].Value.Trim();
        var seleccion = props == "*" ? null
            : new HashSet<string>(props.Split(',').Select(p => p.Trim()), StringComparer.OrdinalIgnoreCase);
        if (m.Groups["prop"].Success) seleccion?.Add(m.Groups["prop"].Value);
        var filtro = m.Groups["prop"].Success ? (m.Groups["prop"].Value, Literal(m.Groups["valor"].Value)) : default((string, object)?);

        var salida = new List<ManagementObject>();
        foreach (var i in instancias)
        {
            if (filtro is var (p, v) && !(i.TryGetValue(p, out var actual) && Iguales(actual, v))) continue;
            salida.Add(new ManagementObject(i, seleccion));
        }
        return new ManagementObjectCollection(salida);
    }

    static object Literal(string s)
    {
        if (s.Length >= 2 && (s[0] == '\'' || s[0] == '"')) return s.Substring(1, s.Length - 2);
        if (bool.TryParse(s, out var b)) return b;
        if (long.TryParse(s, out var n)) return n;
        throw new ManagementException("Invalid query value: " + s);
    }

    static bool Iguales(object? actual, object literal) => (actual, literal) switch
    {
        (string a, string l) => string.Equals(a, l, StringComparison.OrdinalIgnoreCase),
        (bool a, bool l) => a == l,
        (int or long, long l) => Convert.ToInt64(actual) == l,
        _ => false,
    };

    public void Dispose() { }
}

/// <summary>El fichero de WMI_DATA leido y convertido a los tipos que da WMI.</summary>
internal static class Datos
{
    internal static Dictionary<string, List<Dictionary<string, object?>>> Espacio(string nombre)
    {
        var ruta = Environment.GetEnvironmentVariable("WMI_DATA");
        if (string.IsNullOrEmpty(ruta)) throw new ManagementException("WMI no disponible: WMI_DATA no esta definida");
        using var doc = JsonDocument.Parse(File.ReadAllText(ruta));
        foreach (var ns in doc.RootElement.EnumerateObject())
        {
            if (!ns.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase)) continue;
            var clases = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in ns.Value.EnumerateObject())
                clases[c.Name] = c.Value.EnumerateArray().Select(i => i.EnumerateObject()
                    .ToDictionary(p => p.Name, p => Valor(p.Value), StringComparer.OrdinalIgnoreCase)).ToList();
            return clases;
        }
        throw new ManagementException("Invalid namespace: " + nombre);
    }

    /// <summary>Texto como string, enteros como int (long si no caben), true/false como bool y
    /// listas como arrays.</summary>
    static object? Valor(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number when e.TryGetInt32(out var i) => i,
        JsonValueKind.Number when e.TryGetInt64(out var l) => l,
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => e.EnumerateArray().Select(Valor).ToArray(),
        _ => null,
    };
}
