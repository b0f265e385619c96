/*
 * Exercises Collector.Build on small WMI data written for each test. Build serializes anonymous
 * objects to a JSON file, points WMI_DATA at it and runs the collector, so each test controls
 * exactly which classes exist. A class left out makes its query fail, and the collector must
 * absorb that into an empty part. The tests cover PnP parsing, the VM verdict, disks and memory,
 * tournament-only data, running without WMI and game detection by process name.
 */
using Xunit;

namespace NorviRia.Tests;

/// <summary>Collector.Build sobre datos de WMI pequenos de cada prueba (stand-in de stubs/System.Management).</summary>
public class CollectorTests
{
    static readonly AppConfig Cfg = new() { install_id = "inst-1", consent_at = "2026-12-01T10:00:00Z" };

    static Snapshot Build(object cimv2, object? otros = null, bool torneo = false)
    {
        var datos = new Dictionary<string, object> { [@"root\cimv2"] = cimv2 };
        // Extra namespaces come as properties whose underscores turn into backslashes, so
        // root_Microsoft_Windows_Storage becomes root\Microsoft\Windows\Storage. A namespace with
        // a real underscore cannot be written this way.
        if (otros != null) foreach (var p in otros.GetType().GetProperties()) datos[p.Name.Replace('_', '\\')] = p.GetValue(otros)!;
        Entorno.Wmi(datos);
        return new Collector().Build(Cfg, torneo);
    }

    [Fact]
    public void PnP_da_pci_con_sus_ids_usb_con_serial_hasheado_e_interfaces_hermanas()
    {
        var s = Build(new
        {
            Win32_PnPEntity = new object[]
            {
                new { DeviceID = @"PCI\VEN_10de&DEV_2484&SUBSYS_38801462&REV_A1\4&2F5C&0&0019", PNPClass = "Display", Service = "nvlddmkm", ConfigManagerErrorCode = 0 },
                new { DeviceID = @"USB\VID_1532&PID_0227\SERIE123", PNPClass = "HIDClass" },
                new { DeviceID = @"USB\VID_046D&PID_C539\6&2A1B&0&3", PNPClass = "HIDClass" },
                new { DeviceID = @"HID\VID_046D&PID_C539&MI_01&COL01\7&1B2C&0&0000", PNPClass = "Mouse" },
                new { DeviceID = @"HID\VID_046D&PID_C539&MI_01&COL02\7&1B2C&0&0001", PNPClass = "HIDClass" },
            },
        });

        var pci = Assert.Single(s.pci);
        // The lowercase vendor id in the DeviceID comes back uppercased, and SUBSYS and REV are
        // split out of the same segment.
        Assert.Equal(("10DE", "2484", "38801462", "A1"), (pci.vid, pci.did, pci.subsys, pci.rev));
        Assert.Equal(("Display", "nvlddmkm", (int?)0), (pci.Class, pci.driver, pci.problem_code));

        var razer = s.usb.Single(u => u.pid == "0227");
        // The instance segment SERIE123 is replaced by a 64-character hash. The other USB device's
        // segment contains & and gets no hash.
        Assert.Equal(64, razer.serial_hash!.Length);
        Assert.NotEqual("SERIE123", razer.serial_hash);
        Assert.Equal(0, razer.sibling_interfaces);
        var logi = s.usb.Single(u => u.pid == "C539" && u.node == "device");
        Assert.Null(logi.serial_hash);
        // The second USB device has two HID collections with its own VID and PID, so it counts two
        // sibling interfaces. The first device has no HID entries and counts zero.
        Assert.Equal(2, logi.sibling_interfaces);
        Assert.Equal("mouse", s.usb.First(u => u.node == "hid_interface").hid_usage);
    }

    [Fact]
    public void Veredicto_de_maquina_virtual_segun_las_pruebas_distintas()
    {
        var fisico = Build(new { Win32_ComputerSystem = new[] { new { Manufacturer = "Micro-Star", Model = "MS-7C91", HypervisorPresent = true } } });
        // A hypervisor flag with an ordinary manufacturer and model is not evidence on its own.
        // The verdict notes the hypervisor but lists no evidence and no vendor.
        Assert.Equal("fisico_con_hipervisor", fisico.vm.verdict);
        Assert.Empty(fisico.vm.evidence);
        Assert.Null(fisico.vm.vendor);

        // Board() lee tres clases y falla entera si falta una: placa y BIOS van, aunque vacias.
        var sinPlaca = new object[0];
        var probable = Build(new { Win32_ComputerSystem = new[] { new { Manufacturer = "innotek GmbH", Model = "MS-7C91" } }, Win32_BaseBoard = sinPlaca, Win32_BIOS = sinPlaca });
        // One manufacturer match yields only a probable VM, yet the vendor is already named from
        // that match.
        Assert.Equal("probable_vm", probable.vm.verdict);
        Assert.Equal("virtualbox", probable.vm.vendor);

        var vm = Build(new
        {
            Win32_ComputerSystem = new[] { new { Manufacturer = "QEMU", Model = "Standard PC" } }, Win32_BaseBoard = sinPlaca, Win32_BIOS = sinPlaca,
            Win32_Service = new[] { new { Name = "VBoxService", State = "Running" }, new { Name = "qemu-ga", State = "Running" } },
        });
        // A manufacturer match plus two running services is enough to confirm. The evidence lists
        // the manufacturer first, then the services in the order WMI returned them.
        Assert.Equal("vm_confirmada", vm.vm.verdict);
        Assert.Equal(new[] { "system_manufacturer=QEMU", "servicio_activo=VBoxService", "servicio_activo=qemu-ga" }, vm.vm.evidence);
        Assert.Equal("qemu", vm.vm.vendor);
    }

    [Fact]
    public void Discos_toman_el_bus_de_MSFT_PhysicalDisk_por_nombre_y_memoria_suma_modulos()
    {
        var s = Build(new
        {
            Win32_DiskDrive = new object[]
            {
                new { Model = "Samsung SSD 980 PRO 1TB", Size = 1000202273280L, InterfaceType = "SCSI", Partitions = 3 },
                new { Model = "ST2000DM008", Size = 2000396321280L, InterfaceType = "IDE", Partitions = 1 },
            },
            Win32_PhysicalMemory = new object[]
            {
                new { Capacity = 17179869184L, SMBIOSMemoryType = 26, FormFactor = 8 },
                new { Capacity = 8589934592L, SMBIOSMemoryType = 26, FormFactor = 12 },
            },
        }, new { root_Microsoft_Windows_Storage = new { MSFT_PhysicalDisk = new[] { new { FriendlyName = "samsung ssd 980 pro 1tb", MediaType = 4, BusType = 17 } } } });

        // The first disk matches a FriendlyName in MSFT_PhysicalDisk despite the different letter
        // case, so its bus and media type come from there. Size is in decimal gigabytes:
        // 1000202273280 bytes gives 1000, not the 931 a binary divisor would give.
        Assert.Equal(("NVMe", "SSD", (long?)1000), (s.hardware.disks[0].bus, s.hardware.disks[0].media_type, s.hardware.disks[0].size_gb));
        // The second disk has no match, so it keeps its Win32 InterfaceType and gets no media
        // type.
        Assert.Equal(("IDE", (string?)null), (s.hardware.disks[1].bus, s.hardware.disks[1].media_type));
        // 17179869184 + 8589934592 bytes are 16384 + 8192 = 24576 MB.
        Assert.Equal(24576, s.hardware.memory.total_mb);
        Assert.Equal(2, s.hardware.memory.module_count);
        Assert.Equal(new[] { "DIMM", "SODIMM" }, s.hardware.memory.modules.Select(m => m.form_factor));
    }

    [Fact]
    public void Procesos_y_red_local_solo_durante_un_torneo()
    {
        var fuera = Build(new { });
        // Outside a tournament the process list and the LAN peers are null, not empty lists.
        Assert.Null(fuera.processes);
        Assert.Null(fuera.lan_peers);

        var dentro = Build(new { }, torneo: true);
        Assert.NotNull(dentro.lan_peers);
        // The test runner's own process must appear, which needs no WMI data, and consent_at is
        // copied from the config.
        Assert.Contains(dentro.processes!, p => p.name == System.Diagnostics.Process.GetCurrentProcess().ProcessName);
        Assert.Equal("2026-12-01T10:00:00Z", dentro.identity.consent_at);
    }

    [Fact]
    public void Sin_WMI_Build_devuelve_un_snapshot_con_las_partes_fallidas_vacias()
    {
        // With WMI_DATA cleared every WMI query throws ManagementException. Build must still
        // return, leaving each failed part empty or null.
        Environment.SetEnvironmentVariable("WMI_DATA", null);

        var s = new Collector().Build(Cfg);

        Assert.Empty(s.pci);
        Assert.Empty(s.usb);
        Assert.Empty(s.drivers);
        Assert.Empty(s.net_adapters);
        Assert.Empty(s.hardware.disks);
        Assert.Null(s.hardware.cpu.model);
        Assert.Null(s.integrity.tpm_present);
        Assert.Equal(0, s.hid_summary.mouse_count);
        // No evidence at all gives the plain physical verdict. The install id from the config and
        // the machine fingerprint are filled in regardless.
        Assert.Equal("fisico", s.vm.verdict);
        Assert.Equal("inst-1", s.identity.install_id);
        Assert.Equal(64, s.identity.machine_fp!.Length);
    }

    [Fact]
    public void El_juego_se_reconoce_por_el_nombre_exacto_de_su_proceso_no_por_parte_de_otro()
    {
        // "code" only starts with the game's process name, so a substring match would wrongly
        // report the game as running.
        Assert.Equal(((bool?)false, (string?)null), JuegoCon("code"));
        Assert.Equal(((bool?)true, (string?)"cod"), JuegoCon("cod"));
    }

    /// <summary>Lo que el snapshot dice del juego con un proceso llamado asi en marcha (una copia de sleep).</summary>
    static (bool?, string?) JuegoCon(string proceso)
    {
        // A fresh GUID folder lets the copy carry the exact process name without colliding with
        // copies from earlier runs.
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, proceso);
        File.Copy("/bin/sleep", exe);
        using var p = System.Diagnostics.Process.Start(exe, "60");
        // The 300 ms pause gives the process time to show up in the process list. Kill in finally
        // stops it even when Build throws.
        try { Thread.Sleep(300); var s = Build(new { }); return (s.identity.game_running, s.identity.game_process); }
        finally { p.Kill(); }
    }
}
