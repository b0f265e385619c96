/*
 * Builds a snapshot of a Windows machine for the agent. It covers a hardware fingerprint, boot and
 * kernel integrity flags, firewall profiles, remote-access signals, a hardware inventory,
 * virtual-machine evidence, PCI and USB devices, physical network adapters and running drivers.
 * Two more lists, per-process executable hashes and ARP neighbours, are gathered only when a
 * tournament is flagged active. Build drives every probe in a fixed order, logs a summary after
 * each group and assembles the Snapshot; Vm reads the HardwareSpec returned by Hardware, so
 * Hardware must run first. Nearly every probe catches its own WMI, registry or process errors,
 * logs a warning and falls back to null, zero or an empty list, so one broken source does not stop
 * the rest. File hashes for drivers and processes share one static, locked cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Diagnostics;

namespace NorviRia
{
    /// <summary>
    /// Instances hold no fields, so Build can be called repeatedly and re-queries everything each
    /// time. The only state that survives between calls is the static HashCache, which lets
    /// unchanged driver and executable files skip rehashing.
    /// </summary>
    public class Collector
    {
        /// <summary>
        /// Compared by exact equality against the lowercased ProcessName, which carries no ".exe"
        /// extension, so entries must be lowercase and extension-free to ever match.
        /// </summary>
        static readonly string[] GameProcs = { "cod", "codbo7", "modernwarfare", "warzone" };
        public static readonly string AgentVersion = (typeof(Collector).Assembly.GetName().Version is { } v)
            ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

        /// <summary>
        /// AnotarPistas checks these patterns as case-insensitive substrings of firmware, board,
        /// disk and GPU strings. The ids must match the ids in OuisVm and ServiciosVm, because Vm
        /// groups clues by id to pick a vendor. One value containing patterns from two ids adds a
        /// clue for each of them.
        /// </summary>
        private static readonly (string id, string[] patterns)[] MarcadoresVm =
        {
            ("vmware",      new[] { "vmware", "440bx desktop reference platform" }),
            ("virtualbox",  new[] { "virtualbox", "innotek", "vbox" }),
            ("hyperv",      new[] { "virtual machine", "hyper-v", "msft virtual disk" }),
            ("qemu",        new[] { "qemu", "seabios", "bochs", "red hat" }),
            ("parallels",   new[] { "parallels" }),
            ("xen",         new[] { "xen" }),
        };
        /// <summary>
        /// Each entry is the first three MAC bytes as six hex digits without separators, the same
        /// shape Vm cuts from Convert.ToHexString output. The comparison ignores case.
        /// </summary>
        private static readonly (string id, string[] ouis)[] OuisVm =
        {
            ("vmware",     new[] { "000569", "000C29", "001C14", "005056" }),
            ("virtualbox", new[] { "080027", "0A0027" }),
            ("hyperv",     new[] { "00155D" }),
            ("xen",        new[] { "00163E" }),
            ("qemu",       new[] { "525400" }),
            ("parallels",  new[] { "001C42" }),
        };
        /// <summary>
        /// Unlike Remotas, these service names must equal the running service name exactly,
        /// ignoring case; a substring is not enough.
        /// </summary>
        private static readonly (string id, string[] svcs)[] ServiciosVm =
        {
            ("vmware",     new[] { "vmtools", "vgauthservice", "vmvss", "vmmemctl" }),
            ("virtualbox", new[] { "vboxservice", "vboxguest", "vboxsf" }),
            ("hyperv",     new[] { "vmicheartbeat", "vmicvss", "vmicshutdown", "vmictimesync",
                                   "vmickvpexchange", "vmicrdv", "vmicguestinterface", "vmicvmsession" }),
            ("qemu",       new[] { "qemu-ga" }),
            ("parallels",  new[] { "prl_tools", "prl_cc" }),
        };

        /// <summary>
        /// Each tool lists process-name fragments and service-name fragments, both matched by
        /// case-insensitive substring in Remote. An empty service array means only running
        /// processes can reveal that tool.
        /// </summary>
        private static readonly (string id, string[] procesos, string[] servicios)[] Remotas =
        {
            ("anydesk",       new[] { "anydesk" },          new[] { "anydesk" }),
            ("teamviewer",    new[] { "teamviewer", "tv_w32", "tv_x64" }, new[] { "teamviewer" }),
            ("parsec",        new[] { "parsecd" },          new[] { "parsec" }),
            ("rustdesk",      new[] { "rustdesk" },         new[] { "rustdesk" }),
            ("chrome-remote", new[] { "remoting_host" },    new[] { "chromoting" }),
            ("splashtop",     new[] { "srserver", "srmanager", "srservice" }, new[] { "splashtop" }),
            ("vnc",           new[] { "winvnc", "tvnserver", "vncserver", "uvnc_service" },
                              new[] { "tightvnc", "ultravnc", "vncserver" }),
            ("radmin",        new[] { "rserver3", "radmin" }, new[] { "radmin" }),
            ("logmein",       new[] { "logmein", "lmiguardiansvc" }, new[] { "logmein" }),
            ("screenconnect", new[] { "screenconnect" },      new[] { "screenconnect" }),
            ("sunshine",      new[] { "sunshine" },           new[] { "sunshine" }),
            ("moonlight",     new[] { "moonlight" },          Array.Empty<string>()),
            ("steam-remote",  new[] { "streaming_client" },   Array.Empty<string>()),
            ("dwservice",     new[] { "dwagent" },            new[] { "dwagent" }),
            ("supremo",       new[] { "supremo" },            new[] { "supremo" }),
            ("ammyy",         new[] { "aa_v3" },              Array.Empty<string>()),
            ("zoho-assist",   new[] { "zaservice", "za_access" }, new[] { "zohomeeting" }),
        };

        // Tamaño máximo (bytes) de un fichero para hashearlo.
        private const long MaxHashBytes = 96L * 1024 * 1024;

        /// Caché de hashes por ruta+tamaño+fecha de última escritura: evita rehashear
        /// lo que no ha cambiado.
        private static readonly Dictionary<string, string> HashCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adds one clue per vendor id whose pattern list has any hit, recorded as "campo=valor".
        /// For example, a disk model containing a pattern of one id adds (that id, "disk_model=" +
        /// the full model).
        /// </summary>
        private static void AnotarPistas(string valor, string campo, List<(string id, string campo)> pistas)
        {
            // Hardware fields left null by a failed query, or blank strings, contribute no
            // evidence.
            if (string.IsNullOrWhiteSpace(valor)) return;
            foreach (var (id, needles) in MarcadoresVm)
                if (needles.Any(m => valor.Contains(m, StringComparison.OrdinalIgnoreCase)))
                    pistas.Add((id, campo + "=" + valor));
        }

        /// <summary>
        /// cfg supplies only install_id and consent_at. tournamentActive decides whether the costly
        /// process hashing and ARP neighbour scan run. Build itself never throws for a failed
        /// source, because each probe returns its own fallback.
        /// </summary>
        public Snapshot Build(AppConfig cfg, bool tournamentActive = false)
        {
            // These probes are independent of each other. Each returns nulls or empty lists on
            // failure rather than throwing.
            var (gameRunning, gameProc) = DetectGame();
            var (tpmPresent, tpmVer) = Tpm();
            var (vbsEnabled, hvciEnabled) = DeviceGuard();
            var (pci, usb) = EnumeratePnp();
            var nets = NetAdapters();
            var bootDrivers = Drivers();

            // CountOf returns 0 both when no device exists and when the query fails, so a zero
            // here does not prove the absence of a mouse or keyboard.
            var mouse = CountOf("SELECT * FROM Win32_PointingDevice");
            var kbd = CountOf("SELECT * FROM Win32_Keyboard");

            // kernel_dma_protection is always null from this method. The other nullable flags stay
            // null when their source could not be read.
            var integrity = new IntegrityInfo
            {
                secure_boot = SecureBoot(),
                tpm_present = tpmPresent,
                tpm_version = tpmVer,
                kernel_dma_protection = null,
                vbs_enabled = vbsEnabled,
                hvci_enabled = hvciEnabled,
                test_signing = Native.TestSigningEnabled(),
                kernel_debugger = Native.KernelDebuggerPresent(),
                os_build = OsBuild(),
            };

            // N renders undetermined profiles as "null", so the log separates "off" from
            // "unknown".
            var firewall = Firewall();
            Log.Info("Cortafuegos: dominio=" + N(firewall.domain_enabled) +
                     " privado=" + N(firewall.private_enabled) +
                     " publico=" + N(firewall.public_enabled) +
                     " alguno_apagado=" + N(firewall.any_disabled) +
                     " por_directiva=" + N(firewall.policy_override) +
                     " terceros=" + (firewall.third_party == null ? "ninguno" : string.Join(",", firewall.third_party)));

            // A tool found both as a process and as a service appears twice in tools, so Distinct
            // keeps the logged list to one entry per name.
            var remote = Remote();
            Log.Info("Acceso remoto: sesion_remota=" + N(remote.remote_session) +
                     " protocolo=" + (remote.session_protocol ?? "null") +
                     " control_remoto=" + N(remote.remote_control) + " rdp_admitido=" + N(remote.rdp_enabled) +
                     " pantallas_virtuales=" + remote.virtual_displays +
                     " herramientas=" + (remote.tools.Count == 0 ? "ninguna" : string.Join(",", remote.tools.Select(t => t.name).Distinct())));

            // Hardware catches each section separately. This log line reads cpu, memory, gpus,
            // disks and displays from whatever the HardwareSpec holds after that.
            var hardware = Hardware();
            Log.Info($"Collector.hardware cpu=\"{hardware.cpu.model}\" " +
                     $"{hardware.cpu.cores}C/{hardware.cpu.threads}T · " +
                     $"ram={hardware.memory.total_mb}MB en {hardware.memory.module_count} modulos · " +
                     $"gpus={hardware.gpus.Count} discos={hardware.disks.Count} pantallas={hardware.displays.Count}");

            // Must follow Hardware, because Vm scans the board, disk and GPU strings gathered
            // there.
            var vm = Vm(hardware);
            Log.Info($"Maquina virtual: veredicto={vm.verdict} hipervisor={N(vm.hypervisor_present)} " +
                     $"vendor={vm.vendor ?? "ninguno"} pruebas={vm.evidence.Count}" +
                     (vm.evidence.Count > 0 ? " [" + string.Join(" | ", vm.evidence) + "]" : ""));

            // These stay null rather than empty when no tournament is active, so the Snapshot
            // distinguishes "not collected" from "collected, nothing found".
            List<ProcessInfo> processes = null;
            List<LanPeer> peers = null;
            if (tournamentActive)
            {
                // Processes hashes every accessible executable up to MaxHashBytes, so this branch
                // is the slowest part of Build; LanPeers reads the ARP table.
                processes = Processes();
                peers = LanPeers();
                Log.Info($"Torneo ACTIVO: recoleccion ampliada " +
                         $"procesos={processes.Count} lan_peers={peers.Count}");
            }
            else
            {
                // Logged so the absence of process and LAN data in a snapshot can be matched to
                // the tournament flag.
                Log.Info("Torneo inactivo: no se recolectan procesos ni equipos de la red");
            }

            // Counts only; the detailed lists go into the Snapshot itself.
            Log.Info($"Collector.Build pci={pci.Count} usb={usb.Count} " +
                     $"drivers={bootDrivers.Count} nets={nets.Count} " +
                     $"mouse={mouse} kbd={kbd} game={gameRunning}");
            Log.Info($"Collector.integrity secure_boot={N(integrity.secure_boot)} " +
                     $"tpm={N(integrity.tpm_present)} " +
                     $"vbs={N(integrity.vbs_enabled)} hvci={N(integrity.hvci_enabled)} " +
                     $"test_signing={N(integrity.test_signing)} " +
                     $"kdbg={N(integrity.kernel_debugger)} " +
                     $"os_build={integrity.os_build ?? "null"}");

            // MachineFingerprint and ProcessScanning run here, during construction, after all the
            // probes above.
            return new Snapshot
            {
                identity = new IdentityInfo
                {
                    install_id = cfg.install_id,
                    machine_fp = MachineFingerprint(),
                    agent_version = AgentVersion,
                    consent_at = cfg.consent_at,
                    game_running = gameRunning,
                    game_process = gameProc,
                },
                integrity = integrity,
                hardware = hardware,
                remote = remote,
                vm = vm,
                pci = pci,
                usb = usb,
                hid_summary = new HidSummary { mouse_count = mouse, keyboard_count = kbd },
                net_adapters = nets,
                drivers = bootDrivers,
                process_scan = ProcessScanning(),
                firewall = firewall,
                processes = processes,
                lan_peers = peers,
            };
        }

        /// <summary>
        /// true becomes "true", false becomes "false" and an absent value becomes "null", for the
        /// log lines.
        /// </summary>
        static string N(bool? b) => b.HasValue ? b.Value.ToString().ToLowerInvariant() : "null";

        /// <summary>
        /// Joins the first non-blank baseboard serial, processor id and disk serial with "|" and
        /// hashes the result. A part that cannot be read stays an empty string in the join, so the
        /// fingerprint changes when a source becomes unreadable even if the hardware does not.
        /// </summary>
        public static string MachineFingerprint()
        {
            var parts = new[]
            {
                WmiFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
                WmiFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"),
                WmiFirst("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber"),
            };
            // Sha256 yields 64 lowercase hex characters, so raw serials never leave this method.
            return Sha256(string.Join("|", parts));
        }

        /// true si el juego está en ejecución AHORA MISMO. Comprobación rápida (solo
        /// lista de procesos, sin WMI) para decidir si ejecutar o posponer un análisis.
        public static bool GameRunningRapido() => DetectGame().running;

        /// <summary>
        /// Walks the live process list and reports the first process named in GameProcs. Any
        /// exception while enumerating is treated as "not running" and returns (false, null), the
        /// same as finding nothing.
        /// </summary>
        static (bool running, string name) DetectGame()
        {
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    var n = p.ProcessName.ToLowerInvariant();
                    // A process whose lowercase name equals one of the GameProcs entries counts
                    // as the game. The first one found is returned, with its original casing.
                    if (GameProcs.Contains(n))
                        return (true, p.ProcessName);
                }
            }
            catch { return (false, null); }
            return (false, null);
        }

        /// <summary>
        /// Reads a DWORD: 1 gives true and any other integer gives false. A missing key, a missing
        /// value or a non-integer value gives null, as does an exception, which is logged.
        /// </summary>
        static bool? SecureBoot()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
                var v = k?.GetValue("UEFISecureBootEnabled");
                if (v is int i) return i == 1;
            }
            catch (Exception e) { Log.Warn("SecureBoot (registro) fallo: " + e.Message); }
            return null;
        }

        /// Versión completa del SO ("26200.8117"): Build + UBR. null si no se puede leer.
        internal static string OsBuild()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                // For CurrentBuild "22631" and UBR 4317 the result is "22631.4317". Without UBR
                // only the build number is returned, and without the key both reads are null and
                // the method returns null.
                var build = k?.GetValue("CurrentBuild")?.ToString();
                var ubr = k?.GetValue("UBR");
                return ubr != null ? $"{build}.{ubr}" : build;
            }
            catch (Exception e)
            {
                Log.Warn("OsBuild (registro) fallo: " + e.Message);
                return null;
            }
        }

        /// true = firewall activo, false = desactivado, null = no determinable. El segundo
        /// valor indica si el estado procede de la directiva, que prevalece sobre el local.
        static (bool? enabled, bool viaPolicy) PerfilCortafuegos(string perfil)
        {
            // The policy key is checked first because a policy value overrides the local one.
            // viaPolicy is true only when the value came from there.
            try
            {
                using var pol = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + perfil);
                if (pol?.GetValue("EnableFirewall") is int p) return (p == 1, true);
                using var loc = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + perfil);
                // A missing local profile key means the state cannot be determined, which differs
                // from a key that exists without the flag.
                if (loc is null) return (null, false);
                if (loc.GetValue("EnableFirewall") is int l) return (l == 1, false);
                return (true, false);       // perfil sin bandera: Windows lo deja activo
            }
            catch (Exception e)
            {
                Log.Warn($"Cortafuegos {perfil} (registro) fallo: " + e.Message);
                return (null, false);
            }
        }

        /// Cortafuegos de terceros registrados en SecurityCenter2.
        static List<string> CortafuegosDeTerceros()
        {
            var nombres = new List<string>();
            try
            {
                // Any connection or query failure returns the names collected so far, or an empty
                // list. Firewall treats an empty list as no third-party product.
                var scope = new ManagementScope(@"\\.\root\SecurityCenter2");
                scope.Connect();
                using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM FirewallProduct"));
                foreach (ManagementObject o in s.Get())
                {
                    var nombre = o["displayName"]?.ToString();
                    // Products without a usable display name are skipped.
                    if (!string.IsNullOrWhiteSpace(nombre)) nombres.Add(nombre);
                }
            }
            catch (Exception e) { Log.Warn("Cortafuegos de terceros (SecurityCenter2) no disponible: " + e.Message); }
            return nombres;
        }

        /// <summary>
        /// Reads the three registry profiles: DomainProfile maps to domain, StandardProfile to
        /// private and PublicProfile to public. It then combines them with the third-party list.
        /// </summary>
        static FirewallInfo Firewall()
        {
            var (dom, domPol) = PerfilCortafuegos("DomainProfile");
            var (pri, priPol) = PerfilCortafuegos("StandardProfile");
            var (pub, pubPol) = PerfilCortafuegos("PublicProfile");

            // any_disabled uses only determinable profiles. For example, dom=true, pri=null and
            // pub=false give known values [true, false], so any_disabled is true. When all three
            // are null, any_disabled is null rather than false.
            var conocidos = new[] { dom, pri, pub }.Where(b => b.HasValue).ToList();
            var third = CortafuegosDeTerceros();
            return new FirewallInfo
            {
                domain_enabled = dom,
                private_enabled = pri,
                public_enabled = pub,
                any_disabled = conocidos.Count == 0 ? null : conocidos.Any(b => b == false),
                policy_override = domPol || priPol || pubPol,
                third_party = third.Count > 0 ? third : null,
            };
        }

        /// <summary>
        /// Only the first Win32_Tpm instance is read. SpecVersion is comma-separated, and only its
        /// first element is kept, so a value like "2.0, 0, 1.59" gives "2.0". No instance gives
        /// (false, null). An exception gives (null, null), so absence and unreadability stay
        /// distinct.
        /// </summary>
        static (bool? present, string version) Tpm()
        {
            try
            {
                var root = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftTpm");
                root.Connect();
                using var s = new ManagementObjectSearcher(root, new ObjectQuery("SELECT * FROM Win32_Tpm"));
                foreach (ManagementObject o in s.Get())
                {
                    var spec = o["SpecVersion"]?.ToString();
                    var v = spec?.Split(',')[0].Trim();
                    return (true, v);
                }
                return (false, null);
            }
            catch (Exception e) { Log.Warn("WMI Win32_Tpm fallo (suele requerir admin): " + e.Message); return (null, null); }
        }

        /// <summary>
        /// Reads the first Win32_DeviceGuard instance. vbs is true only when
        /// VirtualizationBasedSecurityStatus equals 2, and hvci is true only when 2 appears among
        /// SecurityServicesRunning. A missing status converts to 0 through ToInt and so yields
        /// false. No instance or an exception yields (null, null).
        /// </summary>
        static (bool? vbs, bool? hvci) DeviceGuard()
        {
            try
            {
                var root = new ManagementScope(@"\\.\root\Microsoft\Windows\DeviceGuard");
                root.Connect();
                using var s = new ManagementObjectSearcher(root, new ObjectQuery("SELECT * FROM Win32_DeviceGuard"));
                foreach (ManagementObject o in s.Get())
                {
                    var status = ToInt(o["VirtualizationBasedSecurityStatus"]);
                    bool hvci = false;
                    if (o["SecurityServicesRunning"] is Array a)
                        foreach (var x in a) if (ToInt(x) == 2) hvci = true;
                    return (status == 2, hvci);
                }
                return (null, null);
            }
            catch (Exception e) { Log.Warn("WMI Win32_DeviceGuard fallo: " + e.Message); return (null, null); }
        }

        /// <summary>
        /// Makes two passes over one Win32_PnPEntity query. The first caches every entity and
        /// counts HID interfaces per VID:PID; the second builds the PCI and USB/HID lists. Entities
        /// whose DeviceID does not start with PCI\, USB\ or HID\ are dropped. A failure while
        /// querying leaves both lists empty.
        /// </summary>
        static (List<PciDevice> pci, List<UsbDevice> usb) EnumeratePnp()
        {
            var pci = new List<PciDevice>();
            var usb = new List<UsbDevice>();
            try
            {
                // probCode stays null when ConfigManagerErrorCode is absent, so "no code reported"
                // is kept apart from code 0.
                var all = new List<(string id, string name, string manuf, string service, string cls, int? probCode)>();
                using (var s = new ManagementObjectSearcher(
                    "SELECT DeviceID,Name,Manufacturer,Service,ConfigManagerErrorCode,PNPClass FROM Win32_PnPEntity"))
                foreach (ManagementObject o in s.Get())
                    all.Add((o["DeviceID"]?.ToString() ?? "", Str(o["Name"]), Str(o["Manufacturer"]),
                             Str(o["Service"]), Str(o["PNPClass"]),
                             o["ConfigManagerErrorCode"] != null ? ToInt(o["ConfigManagerErrorCode"]) : null));

                // Contar, por VID:PID, cuántos interfaces HID lógicos presenta cada dispositivo físico.
                var sibs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Only HID\ entries are counted. A device exposing three HID interfaces with
                // VID_1234&PID_5678 ends with sibs["1234:5678"] = 3, and its USB\ node receives
                // that same count.
                foreach (var x in all)
                {
                    if (!x.id.StartsWith(@"HID\", StringComparison.OrdinalIgnoreCase)) continue;
                    var key = VidPidKey(x.id);
                    if (key != "") sibs[key] = sibs.GetValueOrDefault(key) + 1;
                }

                foreach (var (id, name, manuf, service, cls, probCode) in all)
                {
                    bool isPci = id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase);
                    bool isUsb = id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase);
                    bool isHid = id.StartsWith(@"HID\", StringComparison.OrdinalIgnoreCase);
                    if (isPci)
                    {
                        // Grab returns the uppercased capture or null. For
                        // "PCI\VEN_ABCD&DEV_1234&SUBSYS_00011234&REV_A1\..." this gives vid ABCD,
                        // did 1234, subsys 00011234 and rev A1.
                        pci.Add(new PciDevice
                        {
                            vid = Grab(id, @"VEN_([0-9A-Fa-f]{4})"),
                            did = Grab(id, @"DEV_([0-9A-Fa-f]{4})"),
                            subsys = Grab(id, @"SUBSYS_([0-9A-Fa-f]{8})"),
                            rev = Grab(id, @"REV_([0-9A-Fa-f]+)"),
                            Class = cls,
                            driver = service,
                            problem_code = probCode,
                        });
                    }
                    else if (isUsb || isHid)
                    {
                        // An entry with VID and PID but no HID interfaces gets sibling_interfaces
                        // 0 from GetValueOrDefault. Only an entry without VID or PID gets null.
                        var key = VidPidKey(id);
                        // Only the SHA-256 of the instance serial is stored in the snapshot, never
                        // the serial itself.
                        var serialInst = InstanceSerial(id);
                        usb.Add(new UsbDevice
                        {
                            vid = Grab(id, @"VID_([0-9A-Fa-f]{4})"),
                            pid = Grab(id, @"PID_([0-9A-Fa-f]{4})"),
                            rev = Grab(id, @"REV_([0-9A-Fa-f]+)"),
                            serial_hash = serialInst == null ? null : Sha256(serialInst),
                            Class = cls,
                            product = name,
                            manufacturer = manuf,
                            driver = service,
                            node = isHid ? "hid_interface" : "device",
                            sibling_interfaces = key == "" ? null : sibs.GetValueOrDefault(key),
                            hid_usage = isHid ? cls?.ToLowerInvariant() : null,
                            problem_code = probCode,
                        });
                    }
                }
            }
            catch (Exception e) { Log.Warn("WMI Win32_PnPEntity fallo (pci y usb quedan vacios): " + e.Message); }
            return (pci, usb);
        }

        /// Clave VID:PID que agrupa los interfaces lógicos de un mismo dispositivo
        /// físico USB/HID. Cadena vacía si el identificador no lleva VID y PID.
        static string VidPidKey(string id)
        {
            // For "USB\VID_1234&PID_5678\ABC" the key is "1234:5678". Both captures come back
            // uppercased from Grab, so keys from differently cased IDs still agree.
            var m = Grab(id, @"VID_([0-9A-Fa-f]{4})");
            var p = Grab(id, @"PID_([0-9A-Fa-f]{4})");
            return m == null || p == null ? "" : m + ":" + p;
        }

        /// Número de serie de la instancia USB/HID. null si la instancia contiene '&'
        /// (identificador generado por Windows, no un número de serie real).
        static string InstanceSerial(string id)
        {
            // The third backslash-separated segment is the instance.
            // "USB\VID_1234&PID_5678\ABC123" gives "ABC123", while an instance like "7&1a2b&0&1"
            // gives null, as does any ID with fewer than three segments.
            var parts = id.Split('\\');
            if (parts.Length < 3) return null;
            var instance = parts[2];
            if (!instance.Contains('&') && instance.Length > 0) return instance;
            return null;
        }

        /// <summary>
        /// The WQL filter keeps only physical adapters, which is why physical is set to true
        /// unconditionally.
        /// </summary>
        static List<NetAdapter> NetAdapters()
        {
            var nets = new List<NetAdapter>();
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Description,MACAddress,ServiceName,NetEnabled,PhysicalAdapter,AdapterType FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True");
                foreach (ManagementObject o in s.Get())
                {
                    // The MAC is hashed exactly as WMI returns it. A blank or missing MAC gives a
                    // null mac_hash, and a NetEnabled that is not a boolean gives a null link_up.
                    var mac = o["MACAddress"]?.ToString();
                    nets.Add(new NetAdapter
                    {
                        description = o["Description"]?.ToString(),
                        mac_hash = string.IsNullOrWhiteSpace(mac) ? null : Sha256(mac),
                        driver = o["ServiceName"]?.ToString(),
                        type = o["AdapterType"]?.ToString(),
                        physical = true,
                        link_up = o["NetEnabled"] as bool?,
                    });
                }
            }
            catch (Exception e) { Log.Warn("WMI Win32_NetworkAdapter fallo (nets queda vacio): " + e.Message); }
            return nets;
        }

        /// <summary>
        /// Lists only running kernel drivers. Each path is normalized, checked by Signing.Verify,
        /// hashed through the shared cache and read for its file version. The three counters feed
        /// only the log summary below.
        /// </summary>
        static List<DriverInfo> Drivers()
        {
            var list = new List<DriverInfo>();
            int noFirmados = 0, sinRuta = 0, porCatalogo = 0;
            var sw = Stopwatch.StartNew();
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Name,DisplayName,PathName,StartMode FROM Win32_SystemDriver WHERE State='Running'");
                foreach (ManagementObject o in s.Get())
                {
                    // A driver without a usable PathName is still listed, with null path, hash and
                    // version, and is counted in sinRuta.
                    var path = NormalizarRutaDriver(Str(o["PathName"]));
                    if (path == null) sinRuta++;
                    var sig = Signing.Verify(path);
                    if (sig.Signed == false) noFirmados++;
                    // Drivers firmados por catálogo: no llevan la firma embebida en el fichero.
                    if (sig.Status == "catalogo") porCatalogo++;
                    list.Add(new DriverInfo
                    {
                        name = Str(o["Name"]),
                        display_name = Str(o["DisplayName"]),
                        path = path,
                        sha256 = path == null ? null : FileSha256(path),
                        signed = sig.Signed,
                        publisher = sig.Publisher,
                        signature_status = sig.Status,
                        version = path == null ? null : VersionDeFichero(path),
                        start_mode = Str(o["StartMode"]),
                        known_vulnerable = false,
                    });
                }
            }
            catch (Exception e) { Log.Warn("WMI Win32_SystemDriver fallo (drivers queda vacio): " + e.Message); }
            sw.Stop();
            // Nothing is logged when the query failed or returned nothing. A group with a null
            // signature status is shown under the key "null".
            if (list.Count > 0)
            {
                Log.Info($"Drivers: {list.Count} cargados · por catalogo={porCatalogo} · " +
                         $"sin firma valida={noFirmados} · sin ruta={sinRuta} · {sw.ElapsedMilliseconds}ms");
                var porEstado = string.Join(" · ",
                    list.GroupBy(d => d.signature_status ?? "null")
                        .OrderByDescending(g => g.Count())
                        .Select(g => $"{g.Key}={g.Count()}"));
                Log.Info("Drivers por estado de firma: " + porEstado);
                // Los seis editores más habituales.
                var porEditor = string.Join(" · ",
                    list.GroupBy(d => d.publisher ?? "(sin editor)")
                        .OrderByDescending(g => g.Count())
                        .Take(6)
                        .Select(g => $"{g.Key}={g.Count()}"));
                Log.Info("Drivers por editor: " + porEditor);
            }
            return list;
        }

        /// PathName de Win32_SystemDriver viene con prefijos NT ("\??\" o "\SystemRoot\")
        /// que no existen como ruta Win32: se convierten en rutas utilizables para el
        /// hash y la firma.
        static string NormalizarRutaDriver(string p)
        {
            // "\??\C:\Windows\System32\drivers\x.sys" becomes "C:\Windows\System32\drivers\x.sys".
            // "\SystemRoot\System32\drivers\x.sys" drops its 12-character prefix and is joined to
            // the Windows folder. "system32\drivers\x.sys" is joined to the Windows folder as is,
            // and any other form is returned unchanged.
            if (string.IsNullOrWhiteSpace(p)) return null;
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (p.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
                p = p[4..];
            if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                p = Path.Combine(windir, p[12..]);
            else if (p.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase))
                p = Path.Combine(windir, p);
            return p;
        }

        /// FileVersion del módulo.
        static string VersionDeFichero(string path)
        {
            // A blank FileVersion becomes null through Str. Any failure to read version
            // information, such as a vanished file, also returns null.
            try { return Str(FileVersionInfo.GetVersionInfo(path).FileVersion); }
            catch { return null; }
        }

        // Solo el conteo de procesos, sin hashes: el hashing se reserva para
        // Processes() (torneo activo) y los drivers.
        static ProcessScan ProcessScanning()
        {
            // Checked holds the process count, or 0 if enumeration fails. matches is always an
            // empty list from this method.
            int total = 0;
            try { total = Process.GetProcesses().Length; } catch { }
            return new ProcessScan { Checked = total, matches = new List<ProcessMatch>() };
        }

        /// <summary>
        /// Collects VM evidence from four sources: the HypervisorPresent flag, firmware and device
        /// strings, MAC address prefixes and running services. It then derives the vendor and
        /// verdict from those clues. Each source has its own try/catch, so one failure only removes
        /// that source's clues.
        /// </summary>
        static VirtualMachine Vm(HardwareSpec hw)
        {
            var pistas = new List<(string id, string campo)>();
            var vm = new VirtualMachine();

            try
            {
                // Only the first instance is read. HypervisorPresent stays null if it is absent,
                // not a boolean or the query fails.
                using var s = new ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem");
                foreach (ManagementObject o in s.Get())
                {
                    vm.hypervisor_present = o["HypervisorPresent"] as bool?;
                    break;
                }
            }
            catch (Exception e) { Log.Warn("HypervisorPresent no disponible: " + e.Message); }

            AnotarPistas(hw.board.system_manufacturer, "system_manufacturer", pistas);
            AnotarPistas(hw.board.system_model, "system_model", pistas);
            AnotarPistas(hw.board.manufacturer, "board_manufacturer", pistas);
            AnotarPistas(hw.board.product, "board_product", pistas);
            AnotarPistas(hw.board.bios_vendor, "bios_vendor", pistas);
            AnotarPistas(hw.board.bios_version, "bios_version", pistas);
            foreach (var d in hw.disks) AnotarPistas(d.model, "disk_model", pistas);
            foreach (var g in hw.gpus) AnotarPistas(g.name, "gpu_name", pistas);

            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Addresses that are not six bytes long are skipped. For the rest,
                    // Convert.ToHexString gives 12 uppercase hex digits, and the first six form
                    // the OUI compared with OuisVm.
                    var b = ni.GetPhysicalAddress().GetAddressBytes();
                    if (b.Length != 6) continue;
                    var oui = Convert.ToHexString(b)[..6];
                    foreach (var (id, ouis) in OuisVm)
                        if (ouis.Any(o => o.Equals(oui, StringComparison.OrdinalIgnoreCase)))
                            pistas.Add((id, "mac_oui=" + oui));
                }
            }
            catch (Exception e) { Log.Warn("Lectura de OUI para VM fallo: " + e.Message); }

            try
            {
                using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE State='Running'");
                foreach (ManagementObject o in s.Get())
                {
                    // A null service name becomes an empty string, which never equals a listed
                    // service.
                    var nombre = Str(o["Name"]) ?? "";
                    foreach (var (id, svcs) in ServiciosVm)
                        if (svcs.Any(x => nombre.Equals(x, StringComparison.OrdinalIgnoreCase)))
                            pistas.Add((id, "servicio_activo=" + nombre));
                }
            }
            catch (Exception e) { Log.Warn("WMI servicios para VM fallo: " + e.Message); }

            // Evidence is deduplicated by its text, so the same field string reported for two ids
            // counts once. The vendor is the id with the most clues; on a tie the id whose first
            // clue came earliest wins, because LINQ ordering is stable.
            vm.evidence = pistas.Select(p => p.campo).Distinct().ToList();
            vm.vendor = pistas.GroupBy(p => p.id).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
            // The verdict depends only on how many distinct clues exist. For example, one MAC
            // prefix hit plus one running service gives 2, which is "vm_confirmada". The
            // hypervisor flag only splits the zero-clue case.
            vm.verdict = vm.evidence.Count switch
            {
                0 => vm.hypervisor_present == true ? "fisico_con_hipervisor" : "fisico",
                1 => "probable_vm",
                _ => "vm_confirmada",
            };
            return vm;
        }

        /// <summary>
        /// Session state comes from Native calls. Tool detection then matches Remotas against every
        /// running process name and running service name.
        /// </summary>
        static RemoteAccess Remote()
        {
            var r = new RemoteAccess
            {
                remote_session = Native.RemoteSession(),
                remote_control = Native.RemoteControl(),
                session_protocol = Native.SessionProtocol(),
                client_name = Native.RemoteClientName(),
                // Estado real de RDP (fDenyTSConnections=0).
                rdp_enabled = RdpHabilitado(),
                virtual_displays = PantallasVirtuales(),
            };

            // Only names are kept, and each Process is disposed right after its name is read.
            var procesos = new List<string>();
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    procesos.Add(p.ProcessName);
                    p.Dispose();
                }
            }
            catch (Exception e) { Log.Warn("Enumeracion de procesos remotos fallo: " + e.Message); }

            var servicios = new List<string>();
            try
            {
                using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE State='Running'");
                foreach (ManagementObject o in s.Get())
                {
                    var n = Str(o["Name"]);
                    if (n != null) servicios.Add(n);
                }
            }
            catch (Exception e) { Log.Warn("WMI Win32_Service fallo: " + e.Message); }

            foreach (var (id, procs, servs) in Remotas)
            {
                // Names are matched by substring, ignoring case, and only the first matching
                // process is recorded per tool. A tool can produce both a process entry and a
                // service entry, which is why the "Acceso remoto" log in Build uses Distinct on names.
                var hitP = procesos.FirstOrDefault(p => procs.Any(n => p.Contains(n, StringComparison.OrdinalIgnoreCase)));
                // kind records which source matched, and detail keeps the actual process or
                // service name found.
                if (hitP != null) r.tools.Add(new RemoteTool { name = id, kind = "proceso", detail = hitP });
                var hitS = servicios.FirstOrDefault(s => servs.Any(n => s.Contains(n, StringComparison.OrdinalIgnoreCase)));
                if (hitS != null) r.tools.Add(new RemoteTool { name = id, kind = "servicio", detail = hitS });
            }
            return r;
        }

        /// true si Escritorio remoto admite conexiones. No identifica ningún cliente:
        /// solo si la vía estándar está abierta.
        static bool? RdpHabilitado()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Terminal Server");
                // A fDenyTSConnections value of 0 gives true and any other integer gives false. A
                // missing key or value gives null.
                if (k?.GetValue("fDenyTSConnections") is int deny) return deny == 0;
            }
            catch (Exception e) { Log.Warn("Lectura del estado de RDP fallo: " + e.Message); }
            return null;
        }

        /// Número de controladores de pantalla que no vienen del bus PCI.
        static int PantallasVirtuales()
        {
            // Counts every Display-class device whose DeviceID is not on the PCI bus. A failed
            // query returns 0, which is indistinguishable from having none.
            int virtuales = 0;
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT DeviceID FROM Win32_PnPEntity WHERE PNPClass='Display'");
                foreach (ManagementObject o in s.Get())
                {
                    var id = o["DeviceID"]?.ToString() ?? "";
                    if (!id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)) virtuales++;
                }
            }
            catch (Exception e) { Log.Warn("Conteo de pantallas virtuales fallo: " + e.Message); }
            return virtuales;
        }

        /// <summary>
        /// Each section is assigned only when its probe returns. An exception leaves that part of
        /// HardwareSpec as it was constructed and is logged, and the remaining sections still run.
        /// </summary>
        static HardwareSpec Hardware()
        {
            var hw = new HardwareSpec();
            try { hw.cpu = Cpu(); } catch (Exception e) { Log.Warn("WMI CPU fallo: " + e.Message); }
            try { hw.memory = Memory(); } catch (Exception e) { Log.Warn("WMI memoria fallo: " + e.Message); }
            try { hw.board = Board(); } catch (Exception e) { Log.Warn("WMI placa/BIOS fallo: " + e.Message); }
            try { hw.gpus = Gpus(); } catch (Exception e) { Log.Warn("WMI GPU fallo: " + e.Message); }
            try { hw.disks = Disks(); } catch (Exception e) { Log.Warn("WMI discos fallo: " + e.Message); }
            try { hw.displays = Displays(); } catch (Exception e) { Log.Warn("WMI pantallas fallo: " + e.Message); }
            return hw;
        }

        /// <summary>
        /// Only the first processor instance is read, so on multi-socket machines the values
        /// describe one socket. Missing or non-numeric values become null through Nint.
        /// </summary>
        static CpuSpec Cpu()
        {
            var cpu = new CpuSpec();
            using var s = new ManagementObjectSearcher(
                "SELECT Name,Manufacturer,SocketDesignation,Description,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,CurrentClockSpeed,L2CacheSize,L3CacheSize,AddressWidth,VirtualizationFirmwareEnabled FROM Win32_Processor");
            foreach (ManagementObject o in s.Get())
            {
                cpu.model = Str(o["Name"]);
                cpu.manufacturer = Str(o["Manufacturer"]);
                cpu.socket = Str(o["SocketDesignation"]);
                cpu.description = Str(o["Description"]);
                cpu.cores = Nint(o["NumberOfCores"]);
                cpu.threads = Nint(o["NumberOfLogicalProcessors"]);
                cpu.max_mhz = Nint(o["MaxClockSpeed"]);
                cpu.current_mhz = Nint(o["CurrentClockSpeed"]);
                cpu.l2_cache_kb = Nint(o["L2CacheSize"]);
                cpu.l3_cache_kb = Nint(o["L3CacheSize"]);
                cpu.address_width = Nint(o["AddressWidth"]);
                cpu.virtualization = o["VirtualizationFirmwareEnabled"] as bool?;
                break;
            }
            return cpu;
        }

        /// <summary>
        /// Sums module capacities in bytes and converts with integer division, so 17179869184 bytes
        /// gives 16384 MB. A module whose capacity cannot be read counts as 0, gets a null size_mb
        /// and adds nothing to the total. A zero total gives a null total_mb.
        /// </summary>
        static MemorySpec Memory()
        {
            var mem = new MemorySpec();
            long total = 0;
            using var s = new ManagementObjectSearcher(
                "SELECT Capacity,Speed,ConfiguredClockSpeed,Manufacturer,PartNumber,DeviceLocator,BankLabel,SMBIOSMemoryType,FormFactor FROM Win32_PhysicalMemory");
            foreach (ManagementObject o in s.Get())
            {
                long cap = 0;
                try { cap = Convert.ToInt64(o["Capacity"] ?? 0L); } catch { }
                total += cap;
                mem.modules.Add(new MemoryModule
                {
                    slot = Str(o["DeviceLocator"]),
                    bank = Str(o["BankLabel"]),
                    size_mb = cap > 0 ? cap / (1024 * 1024) : null,
                    speed_mhz = Nint(o["Speed"]),
                    configured_mhz = Nint(o["ConfiguredClockSpeed"]),
                    manufacturer = Str(o["Manufacturer"]),
                    part_number = Str(o["PartNumber"]),
                    type = MemType(Nint(o["SMBIOSMemoryType"])),
                    form_factor = FormFactorName(Nint(o["FormFactor"])),
                });
            }
            mem.module_count = mem.modules.Count;
            mem.total_mb = total > 0 ? total / (1024 * 1024) : null;
            return mem;
        }

        /// <summary>
        /// Codes 0 to 2 give null, listed codes give names (26 gives "DDR4"), any other code gives
        /// its number as text (25 gives "25"), and null stays null.
        /// </summary>
        static string MemType(int? t) => t switch
        {
            0 or 1 or 2 => null,
            20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 34 => "DDR5",
            27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4", 35 => "LPDDR5",
            32 => "HBM", 33 => "HBM2", _ => t?.ToString()
        };

        /// <summary>
        /// Same scheme as MemType: codes 0 and 1 give null, listed codes give names (8 gives
        /// "DIMM"), other codes give their number as text, and null stays null.
        /// </summary>
        static string FormFactorName(int? f) => f switch
        {
            0 or 1 => null,
            8 => "DIMM", 12 => "SODIMM", 13 => "SRIMM", 21 => "BGA",
            7 => "SIMM", 11 => "RIMM", 22 => "FPBGA", 23 => "LGA", _ => f?.ToString()
        };

        /// <summary>
        /// Reads the first instance of three WMI classes in turn. None of the queries is wrapped
        /// here, so an exception in any of them propagates to Hardware and hw.board is not assigned
        /// at all.
        /// </summary>
        static BoardSpec Board()
        {
            var b = new BoardSpec();
            using (var s = new ManagementObjectSearcher("SELECT Manufacturer,Model FROM Win32_ComputerSystem"))
                foreach (ManagementObject o in s.Get())
                {
                    b.system_manufacturer = Str(o["Manufacturer"]);
                    b.system_model = Str(o["Model"]);
                    break;
                }
            using (var s = new ManagementObjectSearcher("SELECT Manufacturer,Product,Version FROM Win32_BaseBoard"))
                foreach (ManagementObject o in s.Get())
                {
                    b.manufacturer = Str(o["Manufacturer"]);
                    b.product = Str(o["Product"]);
                    b.version = Str(o["Version"]);
                    break;
                }
            using (var s = new ManagementObjectSearcher("SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate FROM Win32_BIOS"))
                foreach (ManagementObject o in s.Get())
                {
                    b.bios_vendor = Str(o["Manufacturer"]);
                    b.bios_version = Str(o["SMBIOSBIOSVersion"]);
                    b.bios_date = WmiDate(Str(o["ReleaseDate"]));
                    break;
                }
            return b;
        }

        /// <summary>
        /// AdapterRAM is converted from bytes to MB with integer division, and an unreadable value
        /// leaves vram_mb null. Dates are cut to "yyyy-MM-dd" by WmiDate.
        /// </summary>
        static List<GpuSpec> Gpus()
        {
            var list = new List<GpuSpec>();
            using var s = new ManagementObjectSearcher(
                "SELECT Name,AdapterCompatibility,VideoProcessor,AdapterRAM,DriverVersion,DriverDate,VideoModeDescription FROM Win32_VideoController");
            foreach (ManagementObject o in s.Get())
            {
                long? ram = null;
                try { var r = o["AdapterRAM"]; if (r != null) ram = Convert.ToInt64(r) / (1024 * 1024); } catch { }
                list.Add(new GpuSpec
                {
                    name = Str(o["Name"]),
                    vendor = Str(o["AdapterCompatibility"]),
                    video_processor = Str(o["VideoProcessor"]),
                    vram_mb = ram,
                    driver_version = Str(o["DriverVersion"]),
                    driver_date = WmiDate(Str(o["DriverDate"])),
                    video_mode = Str(o["VideoModeDescription"]),
                });
            }
            return list;
        }

        /// <summary>
        /// Joins two sources by name. MSFT_PhysicalDisk supplies media and bus keyed by
        /// FriendlyName, and Win32_DiskDrive supplies model, size and partitions. If the storage
        /// namespace fails, disks are still listed from Win32_DiskDrive alone.
        /// </summary>
        static List<DiskSpec> Disks()
        {
            var list = new List<DiskSpec>();
            var detalle = new Dictionary<string, (string media, string bus)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                scope.Connect();
                using var ds = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT FriendlyName,MediaType,BusType FROM MSFT_PhysicalDisk"));
                foreach (ManagementObject o in ds.Get())
                {
                    var friendly = Str(o["FriendlyName"]);
                    // Disks sharing a friendly name overwrite each other, so the last one read
                    // wins.
                    if (friendly != null)
                        detalle[friendly] = (MediaTypeName(Nint(o["MediaType"])), BusTypeName(Nint(o["BusType"])));
                }
            }
            catch (Exception e) { Log.Warn("MSFT_PhysicalDisk no disponible: " + e.Message); }
            using (var s = new ManagementObjectSearcher("SELECT Model,Size,InterfaceType,Partitions FROM Win32_DiskDrive"))
                foreach (ManagementObject o in s.Get())
                {
                    var model = Str(o["Model"]);
                    long? size = null;
                    // Size uses decimal gigabytes with integer division, so 512110190592 bytes
                    // gives 512.
                    try { var sz = o["Size"]; if (sz != null) size = Convert.ToInt64(sz) / 1000000000L; } catch { }
                    // Without a matching friendly name, d is the default tuple with null fields,
                    // so bus falls back to InterfaceType and media_type stays null.
                    detalle.TryGetValue(model ?? "", out var d);
                    list.Add(new DiskSpec
                    {
                        model = model,
                        size_gb = size,
                        bus = d.bus ?? Str(o["InterfaceType"]),
                        media_type = d.media,
                        partitions = Nint(o["Partitions"]),
                    });
                }
            return list;
        }

        /// <summary>
        /// Unlisted media codes give null, while unlisted bus codes fall through to their number as
        /// text; for example, bus 17 gives "NVMe" and bus 99 gives "99".
        /// </summary>
        static string MediaTypeName(int? t) => t switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => null };
        static string BusTypeName(int? t) => t switch
        {
            1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 11 => "SATA", 17 => "NVMe", _ => t?.ToString()
        };

        /// <summary>
        /// Produces one entry per video controller that reports both a horizontal and a vertical
        /// resolution. Controllers without them are skipped, and refresh_hz may still be null.
        /// </summary>
        static List<DisplaySpec> Displays()
        {
            var list = new List<DisplaySpec>();
            using var s = new ManagementObjectSearcher(
                "SELECT CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate FROM Win32_VideoController");
            foreach (ManagementObject o in s.Get())
            {
                var w = Nint(o["CurrentHorizontalResolution"]);
                var h = Nint(o["CurrentVerticalResolution"]);
                if (w.HasValue && h.HasValue)
                    list.Add(new DisplaySpec { width = w, height = h, refresh_hz = Nint(o["CurrentRefreshRate"]) });
            }
            return list;
        }

        /// "20260615000000.000000+480" -> "2026-06-15".
        static string WmiDate(string s)
            => (s != null && s.Length >= 8) ? $"{s[..4]}-{s[4..6]}-{s[6..8]}" : null;

        /// <summary>
        /// Trims the value, so "  ABC " gives "ABC". Null, empty or whitespace-only input gives
        /// null.
        /// </summary>
        static string Str(object o)
        {
            var s = o?.ToString()?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// Null, non-numeric or out-of-range values give null. ToInt does the same conversion but
        /// returns 0 instead.
        /// </summary>
        static int? Nint(object o)
        {
            try { return o == null ? null : Convert.ToInt32(o); } catch { return null; }
        }

        /// Procesos vivos con la ruta y el hash de su ejecutable.
        static List<ProcessInfo> Processes()
        {
            // Every live process is recorded by name even when its executable path cannot be read;
            // such entries get null path and hash and are counted in sinRuta. Each Process is
            // disposed after use.
            var list = new List<ProcessInfo>();
            int sinRuta = 0;
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    string path = null;
                    try { path = p.MainModule?.FileName; } catch { /* proceso del sistema: sin acceso */ }
                    if (path == null) sinRuta++;
                    list.Add(new ProcessInfo { name = p.ProcessName, path = path,
                                               sha256 = path == null ? null : FileSha256(path) });
                    p.Dispose();
                }
            }
            catch (Exception e) { Log.Warn("Enumeracion de procesos fallo: " + e.Message); }
            if (sinRuta > 0) Log.Info($"Procesos sin ruta accesible: {sinRuta}/{list.Count} (normal sin admin)");
            return list;
        }

        /// SHA-256 de un fichero por streaming, acotado a MaxHashBytes y con caché.
        static string FileSha256(string path)
        {
            // Missing files and files over MaxHashBytes return null before any read. A cache hit
            // returns immediately. Any I/O failure returns null and caches nothing, so the next
            // call tries again.
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length > MaxHashBytes) return null;

                var clave = ClaveCache(path, fi);
                // The lock covers only dictionary access, not hashing. Two concurrent calls may
                // hash the same file, and both then store the same value.
                lock (HashCache) if (HashCache.TryGetValue(clave, out var hit)) return hit;

                using var fs = fi.OpenRead();
                using var sha = SHA256.Create();
                var hash = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
                lock (HashCache) HashCache[clave] = hash;
                return hash;
            }
            catch { return null; }
        }

        /// Clave de caché: ruta + tamaño + fecha de última escritura.
        /// Si cualquiera cambia, el hash se recalcula (un fichero reemplazado = hash distinto).
        internal static string ClaveCache(string path, FileInfo fi)
            => $"{path}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";

        /// Vecinos presentes en la tabla ARP, con la MAC anonimizada igual que las demás
        /// y marcados si están en una subred propia.
        static List<LanPeer> LanPeers()
        {
            // First gathers this machine's own MACs and IPv4 subnets, then filters the ARP table
            // down to unicast neighbours. Each neighbour is stored with a hashed MAC, its OUI, its
            // entry type and whether it shares a subnet with this machine.
            var list = new List<LanPeer>();
            try
            {
                // MAC y subredes propias: la MAC de la propia máquina queda fuera.
                var propias = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var subredes = new List<(uint red, uint mascara)>();
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var b = ni.GetPhysicalAddress().GetAddressBytes();
                    if (b.Length == 6) propias.Add(Convert.ToHexString(b));
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        if (ua.IPv4Mask is null) continue;
                        uint masc = ToUint(ua.IPv4Mask);
                        if (masc == 0) continue;
                        subredes.Add((ToUint(ua.Address) & masc, masc));
                    }
                }

                foreach (var e in Native.ArpTable())
                {
                    if (e.Type is not (3 or 4)) continue;            // dynamic o static
                    var macHex = Convert.ToHexString(e.Mac);
                    // The machine's own adapter MACs are removed, so the list only holds
                    // neighbours. The comparison uses the same uppercase hex form as propias.
                    if (propias.Contains(macHex)) continue;
                    if (macHex == "FFFFFFFFFFFF") continue;    // broadcast
                    // A set low bit in the first byte marks a group address, so all multicast MACs
                    // are dropped here.
                    if ((e.Mac[0] & 0x01) != 0) continue;            // multicast
                    // oui is formatted with colons, for example "AB:CD:EF". same_subnet is true
                    // only when e.Ip, masked by a local mask, equals that subnet's network value,
                    // which requires e.Ip to use the same byte layout ToUint produces.
                    list.Add(new LanPeer
                    {
                        mac_hash = Sha256(macHex),
                        oui = $"{e.Mac[0]:X2}:{e.Mac[1]:X2}:{e.Mac[2]:X2}",
                        type = e.Type == 4 ? "static" : "dynamic",
                        same_subnet = subredes.Any(r => (e.Ip & r.mascara) == r.red),
                    });
                }
            }
            catch (Exception e) { Log.Warn("Lectura de la tabla ARP fallo: " + e.Message); }
            return list;
        }

        /// <summary>
        /// Packs the four IPv4 bytes with byte 0 in the lowest eight bits. Masks and addresses from
        /// this method can therefore be combined with a plain bitwise AND.
        /// </summary>
        static uint ToUint(System.Net.IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            return b[0] | ((uint)b[1] << 8) | ((uint)b[2] << 16) | ((uint)b[3] << 24);
        }

        static int CountOf(string wql)
        {
            try
            {
                using var s = new ManagementObjectSearcher(wql);
                // Count forces the query to run and enumerate. Any failure is logged with the
                // query text and counted as 0.
                return s.Get().Count;
            }
            catch (Exception e)
            {
                Log.Warn("WMI conteo fallo [" + wql + "]: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the first non-blank value of prop across all instances, trimmed. If there is
        /// none or the query fails, it returns an empty string, which MachineFingerprint keeps as
        /// an empty part.
        /// </summary>
        static string WmiFirst(string wql, string prop)
        {
            try
            {
                using var s = new ManagementObjectSearcher(wql);
                foreach (ManagementObject o in s.Get())
                {
                    var v = o[prop]?.ToString();
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            }
            catch (Exception e) { Log.Warn("WMI huella fallo [" + wql + "]: " + e.Message); }
            return "";
        }

        static int ToInt(object o)
        {
            // Null or unconvertible values give 0. This lets DeviceGuard compare status codes
            // without null checks.
            try { return o == null ? 0 : Convert.ToInt32(o); } catch { return 0; }
        }

        static string Grab(string s, string pattern)
        {
            // Uses only the first match and returns capture group 1 uppercased, so "vid_abcd"
            // gives "ABCD". No match gives null.
            var m = Regex.Match(s, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
        }

        static string Sha256(string s)
        {
            using var sha = SHA256.Create();
            // Hashes the UTF-8 bytes and returns 64 lowercase hex characters. Serials, MACs and
            // the fingerprint all use this one format.
            return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        }
    }
}
