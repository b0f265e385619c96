namespace NorviRia;

/// <summary>Respuesta de POST /v1/pair/claim. Lleva el rebind de B4 (.NET API 2): la
/// respuesta del backend es suya y no la forja un cheat renombrando logs.</summary>
public class PairClaimResponse
{
    public int device_id { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so a response missing the field still deserializes.
    /// Callers have to check for empty themselves.
    /// </summary>
    public string device_token { get; set; } = "";
    public PerfilJugador? profile { get; set; }
}

/// <summary>Respuesta de POST /v1/session/start. nonce es el primero de la cadena.</summary>
public class SessionStartResponse
{
    public int session_id { get; set; }
    /// <summary>
    /// The nonce defaults to empty for the same reason. Each report response replaces it with
    /// next_nonce, so they form a chain.
    /// </summary>
    public string nonce { get; set; } = "";
    public int? tournament_id { get; set; }
    public PerfilJugador? profile { get; set; }
}

/// <summary>Respuesta de POST /v1/report. Devuelve el nonce de la PROXIMA entrega.</summary>
public class ReportResponse
{
    public bool ok { get; set; }
    public string? tier { get; set; }
    /// <summary>
    /// If this comes back empty, the next report has no valid nonce to send.
    /// </summary>
    public string next_nonce { get; set; } = "";
}

/// <summary>Respuesta de GET /v1/version.</summary>
public class VersionResponse
{
    public string latest { get; set; } = "";
    /// <summary>
    /// Every field except latest is optional, so older backends that omit them still parse.
    /// </summary>
    public string? min_version { get; set; }
    public string? url { get; set; }
    public string? sha256 { get; set; }
    public string? contrato_version { get; set; }
    public string? notes { get; set; }
}

/// <summary>Perfil del jugador que devuelve el backend (.NET API 2).
/// null si el backend aun no devuelve el campo.</summary>
public class PerfilJugador
{
    public string? username { get; set; }
    public string? gamertag { get; set; }
    public string? avatar_url { get; set; }
}
