using System.Collections.Generic;

namespace NorviRia;

/// <summary>Un escaneo completo, recogido UNA sola vez al despertar y reutilizado por todas
/// las comprobaciones. Hoy la pagina lo repite tres veces (design doc 07, R-AUDIT nota 6: las
/// 3 corridas suman 14 medidas, pero hay 51 puntos seguros en vez de 19 porque cada tanda no
/// sabe que la anterior trajo lo mismo). Cosechar una vez y evaluar N veces hace que los tres
/// puntajes sean literalmente el mismo puntaje: no pueden contradecirse.</summary>
public class Snapshot
{
    /// <summary>
    /// These lists are nullable and have no initializer, so they serialize as null when unset. The
    /// sections below are always initialized, so they always serialize as an object or a list, even
    /// when empty.
    /// </summary>
    public List<ProcessInfo>? processes { get; set; }
    public List<LanPeer>? lan_peers { get; set; }
    public List<PerfSample>? perf { get; set; }

    // Hardware y drivers de v3.3. Se mandan EN CADA despertar aunque no hayan cambiado: el
    // backend necesita ver la ausencia de un perifirico para poder decir que se desconecto.
    public IdentityInfo identity { get; set; } = new();
    public IntegrityInfo integrity { get; set; } = new();
    public HardwareSpec hardware { get; set; } = new();

    // v3.4 y v3.5: consola remota y conexion por red remota. Van en el snapshot (que ya va en
    // CADA reporte del canal caliente) para que una consola conectada a mitad de partido se vea
    // sin esperar al mapa frio. La herramienta se deduce de la firma USB: con 3.5 lo recoge
    // remote-scan.ps1, escaneando discos y taskbar (antes hacia falta registrarla a mano).
    public RemoteAccess remote { get; set; } = new();
    public VirtualMachine vm { get; set; } = new();

    // v3.5: perifericos a mas detalle (design doc 12). Son listas crudas con toda su identidad
    // SIN HASHEAR: backend/identity.py lee vid/pid en claro de estos dispositivos para decidir
    // si son del catalogo de hardware prohibido (top_cheater "en vivo" y el conjunto
    // banned_hardware). El volumen es por tanda entera y no por tanda, asi que la privacidad
    // por volumen que justifica hashear el circuito de USB no aplica aqui.
    // Las de MAC si van hasheadas, porque esas si se comparan entre si.
    public List<PciDevice> pci { get; set; } = new();
    public List<UsbDevice> usb { get; set; } = new();
    public HidSummary hid_summary { get; set; } = new();
    public List<NetAdapter> net_adapters { get; set; } = new();
    public List<DriverInfo> drivers { get; set; } = new();

    // v3.5.2: descubrimiento de trampas por NOMBRE en vez de solo por lista de paths dura
    // (PROCESS_CATALOG). Ver design doc 11, seccion 6.
    public ProcessScan process_scan { get; set; } = new();
    public FirewallInfo firewall { get; set; } = new();
}

/// <summary>Estado del firewall de Windows. any_disabled es el dato que el juice necesita:
/// la cobertura de banca pasa de 2 a 49 precisamente mirando esto, y APAGAR el firewall es
/// lo que un cheat hace para poder abrir conexiones (SA-9).</summary>
public class FirewallInfo
{
    /// <summary>
    /// Each flag is bool? so that null means "could not be read". This is distinct from false,
    /// which means the profile was read as off.
    /// </summary>
    public bool? domain_enabled { get; set; }
    public bool? private_enabled { get; set; }
    public bool? public_enabled { get; set; }
    /// <summary>
    /// any_disabled stays null while unknown. A reader should not treat null as "all enabled".
    /// </summary>
    public bool? any_disabled { get; set; }
    public bool? policy_override { get; set; }
    public List<string>? third_party { get; set; }
}

/// <summary>Rendimiento de un ciclo del agente (beta.4). Sirve para llevar el agente de un
/// "funciona" a uno ligero de verdad y para tenerlo vigilado.</summary>
public class PerfSample
{
    public string? at { get; set; }
    public int collect_ms { get; set; }
    public int cpu_ms { get; set; }
    /// <summary>
    /// ram_mb is a long, but the other durations and sizes are int.
    /// </summary>
    public long ram_mb { get; set; }
    public int payload_kb { get; set; }
    public int interval_s { get; set; }
}

/// <summary>Identidad de la cuenta y de la sesion (.NET API 2+). En v3.x los ids se
/// mandaban arriba, sueltos en el POST. Ahora viajan aqui, donde la pagina los ve en
/// backend/pages.py. El resto de la v3.3 los estaba levendo sin que nadie los hubiera mandado.</summary>
public class IdentityInfo
{
    public string? install_id { get; set; }
    public int? player_id { get; set; }
    public int? tournament_id { get; set; }
    public int? match_id { get; set; }
    public string? machine_fp { get; set; }
    public string? agent_version { get; set; }
    /// <summary>Cuando el jugador acepto el alcance de la captura (SA-16, beta.4). Sin este
    /// campo el servidor no puede sacar una captura de pantalla: lo exige por su cuenta.</summary>
    public string? consent_at { get; set; }

    /// <summary>Proceso del juego en pantalla al momento de reportar (beta.5). El agente corre
    /// como SYSTEM y a esa hora el foreground es el de la persona, asi que esto es lo unico que
    /// dice si lo que se monitorea corre de verdad. Sin DLL: un proceso por partido, no por hilo.</summary>
    public bool? game_running { get; set; }
    /// <summary>Que proceso hizo true (o null)... ej. "cs2.exe".</summary>
    public string? game_process { get; set; }
}

/// <summary>Topologia de seguridad del sistema (design doc 11, seccion 2). El detalle de por
/// que estos flags son transicion y no un hash: 04, Apendice A, bloqueador 8.</summary>
public class IntegrityInfo
{
    public bool? secure_boot { get; set; }
    public bool? tpm_present { get; set; }
    public string? tpm_version { get; set; }
    public bool? kernel_dma_protection { get; set; }
    public bool? vbs_enabled { get; set; }
    public bool? hvci_enabled { get; set; }
    public bool? test_signing { get; set; }
    public bool? kernel_debugger { get; set; }
    public string? os_build { get; set; }
}

public class HardwareSpec
{
    public CpuSpec cpu { get; set; } = new();
    public MemorySpec memory { get; set; } = new();
    public BoardSpec board { get; set; } = new();
    public List<GpuSpec> gpus { get; set; } = new();
    public List<DiskSpec> disks { get; set; } = new();
    public List<DisplaySpec> displays { get; set; } = new();
}

/// <summary>v3.4: consola remota. El costo de una falsa negativa en un torneo en efectivo es
/// perder el success fee, hoy de por si al filo (design doc 12, seccion 1).</summary>
public class RemoteAccess
{
    public bool? remote_session { get; set; }
    public bool? remote_control { get; set; }
    public string? session_protocol { get; set; }
    public string? client_name { get; set; }
    public bool? rdp_enabled { get; set; }
    /// <summary>
    /// virtual_displays is a plain int, so "unknown" and zero both serialize as 0.
    /// </summary>
    public int virtual_displays { get; set; }
    public List<RemoteTool> tools { get; set; } = new();
}

/// <summary>v3.4: maquina virtual. En .NET API 3 esto se manda pero NO se procesa todavia
/// (design doc 12, seccion 1.2): la primera persona que pruebe un truco dentro de una VM es
/// exactamente el usuario que nunca supimos que existia.</summary>
public class VirtualMachine
{
    public bool? hypervisor_present { get; set; }
    public string? verdict { get; set; }
    public string? vendor { get; set; }
    /// <summary>
    /// evidence is never null, only empty, so consumers can iterate it without a null check.
    /// </summary>
    public List<string> evidence { get; set; } = new();
}

public class RemoteTool
{
    public string? name { get; set; }
    public string? kind { get; set; }
    public string? detail { get; set; }
}

public class CpuSpec
{
    public string? model { get; set; }
    public string? manufacturer { get; set; }
    public string? socket { get; set; }
    public string? description { get; set; }
    public int? cores { get; set; }
    public int? threads { get; set; }
    public int? max_mhz { get; set; }
    public int? current_mhz { get; set; }
    public int? l2_cache_kb { get; set; }
    public int? l3_cache_kb { get; set; }
    public int? address_width { get; set; }
    public bool? virtualization { get; set; }
}

public class MemorySpec
{
    public long? total_mb { get; set; }
    public int? module_count { get; set; }
    public List<MemoryModule> modules { get; set; } = new();
}

public class MemoryModule
{
    public string? slot { get; set; }
    public string? bank { get; set; }
    public long? size_mb { get; set; }
    public int? speed_mhz { get; set; }
    public int? configured_mhz { get; set; }
    public string? manufacturer { get; set; }
    /// <summary>Sirve de respaldo del serial: hay placas madre que lo mandan vacio.</summary>
    public string? part_number { get; set; }
    public string? type { get; set; }
    public string? form_factor { get; set; }
}

public class BoardSpec
{
    public string? system_manufacturer { get; set; }
    public string? system_model { get; set; }
    public string? manufacturer { get; set; }
    public string? product { get; set; }
    public string? version { get; set; }
    public string? bios_vendor { get; set; }
    public string? bios_version { get; set; }
    public string? bios_date { get; set; }
}

public class GpuSpec
{
    public string? name { get; set; }
    public string? vendor { get; set; }
    public string? video_processor { get; set; }
    public long? vram_mb { get; set; }
    public string? driver_version { get; set; }
    public string? driver_date { get; set; }
    public string? video_mode { get; set; }
}

public class DiskSpec
{
    /// <summary>NO se manda el serial: es hardware fijo, un ID estable bajo SYSTEM, la huella
    /// que pagina 17 de los design docs prohibe para un analisis de seleccion adversa.</summary>
    public string? model { get; set; }
    public long? size_gb { get; set; }
    /// <summary>SATA, NVMe, USB, RAID... El USB conviene para un loader de streaming).</summary>
    public string? bus { get; set; }
    public string? media_type { get; set; }
    public int? partitions { get; set; }
}

public class DisplaySpec
{
    public int? width { get; set; }
    public int? height { get; set; }
    public int? refresh_hz { get; set; }
}

/// <summary>PnPEntity. vid/did vienen de PNPDeviceID (VEN_xxxx&amp;DEV_xxxx) y casan contra
/// los catalogos: mouse_hardware.json trae los VID de cada controladora, y eso atrape un
/// colgador soldado aunque ponga otro nombre en la caja (SA-5).</summary>
public class PciDevice
{
    public string? vid { get; set; }
    public string? did { get; set; }
    public string? subsys { get; set; }
    public string? rev { get; set; }
    /// <summary>
    /// JsonPropertyName is required because "class" is a C# keyword. Without it the key would
    /// serialize as "Class".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("class")]
    public string? Class { get; set; }
    public string? driver { get; set; }
    public int? problem_code { get; set; }
}

public class UsbDevice
{
    public string? vid { get; set; }
    public string? pid { get; set; }
    public string? rev { get; set; }

    /// <summary>HASHEADO: el serial corre bajo SYSTEM, que es el mismo contexto que en
    /// v3.3.1 congelo la huella de maquina; mandarlo en claro dejaria identificar un
    /// dispositivo en particular en el reporte.</summary>
    public string? serial_hash { get; set; }
    /// <summary>
    /// The same "class" keyword mapping applies here as on PciDevice.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("class")]
    public string? Class { get; set; }
    public string? product { get; set; }
    public string? manufacturer { get; set; }
    public string? driver { get; set; }
    public string? node { get; set; }
    public int? problem_code { get; set; }
    public int? sibling_interfaces { get; set; }
    public string? hid_usage { get; set; }
    /// <summary>SHA-256 del report descriptor del USB. Cheat COMPLETO por USB (firmware,
    /// no solo registro): dos macros con el mismo VID/PID y firmware distinto tienen
    /// descriptors distintos, y lo que un cheat cambia es la secuencia de botones, no la
    /// geometria. v3.5.2 (design doc 11, seccion 7).</summary>
    public string? descriptor_hash { get; set; }
}

public class HidSummary
{
    /// <summary>
    /// These counts default to 0 when nothing is enumerated.
    /// </summary>
    public int mouse_count { get; set; }
    public int keyboard_count { get; set; }
}

public class NetAdapter
{
    public string? description { get; set; }
    /// <summary>HASHEADO (SA-17).</summary>
    public string? mac_hash { get; set; }
    public string? driver { get; set; }
    public string? type { get; set; }
    public bool? physical { get; set; }
    public bool? link_up { get; set; }
}

public class DriverInfo
{
    public string? name { get; set; }
    public string? display_name { get; set; }
    /// <summary>Ruta completa. El backend decide si es sospechosa (la de los cheats apunta a
    /// %TEMP%) y deriva la raiz que el juice mira contra vulnerable_drivers.json (SA-18).</summary>
    public string? path { get; set; }
    public string? sha256 { get; set; }
    /// <summary>
    /// known_vulnerable is non-nullable, so a driver that was never checked serializes as false.
    /// </summary>
    public bool known_vulnerable { get; set; }

    /// <summary>Firmante y proveedor, un cruce por driver, no por dispositivo.</summary>
    public bool? signed { get; set; }
    public string? publisher { get; set; }
    public string? signature_status { get; set; }
    public string? version { get; set; }
    public string? start_mode { get; set; }
}

/// <summary>Sondeo de procesos: cuantos se miraron y que reglas casaron.</summary>
public class ProcessScan
{
    /// <summary>
    /// "checked" is a C# keyword, mapped the same way as "class" on PciDevice.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("checked")]
    public int Checked { get; set; }
    public List<ProcessMatch> matches { get; set; } = new();
}

public class ProcessMatch
{
    public string? rule { get; set; }
    public string? sha256 { get; set; }
    public bool? signed { get; set; }
}

/// <summary>Un proceso con su path y su SHA-256 (design doc 11, seccion 6.1). Es lo que manda
/// el sondeo de v3.5.2, que reporta procesos por su RUTA y no solo por nombre: la habitacion
/// de procesos confia en el nombre porque el juego corre como SYSTEM y su token no pasa, pero
/// los cheats cargan drivers (y otros procesos) que SI hay manera de leer completas.
/// Los arboles que congelo proc_sha256 siguen expresando solo nombres y SHA-256: el path es
/// informacion adicional, no reemplaza nada.</summary>
public class ProcessInfo
{
    public string? name { get; set; }
    public string? path { get; set; }
    /// <summary>SHA-256 del ejecutable. null cuando aun no se calcula (ver nota en vivo).</summary>
    public string? sha256 { get; set; }
}

public class LanPeer
{
    public string? mac_hash { get; set; }
    public string? oui { get; set; }
    public string? type { get; set; }
    /// <summary>
    /// same_subnet defaults to false when it cannot be determined.
    /// </summary>
    public bool same_subnet { get; set; }
}
