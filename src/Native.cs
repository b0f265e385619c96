using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NorviRia;

/// <summary>
/// Llamadas unmanaged que no tienen equivalente en WMI ni en CIM.
///
/// Por que ntdll y no el registro: design doc 11, seccion 2. Quien firma driver de prueba, el
/// bit que activa el bcdedit /set testsigning on, es justamente el perfil que el registro
/// ofrece, y un apagado tiene lastimero dos lugares donde adelgazar a 0. El bit del paquete
/// de arranque NO tiene espejo en el registro y por dentro lleva Flags | Flags2 | 8 pads:
/// esta solo es jugable asi de limpia y debe coincidir con lo que manda Windows.
///
/// Riesgo que se asume conscientemente: NtQuerySystemInformation(103) JAMAS regreso faltante.
/// Es un syscall estable que los scanners de procesos consultan hace anos. Si en algun momento
/// falla, el try/catch devuelve null y listo: es un dato, no una puerta.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Only this bit of CodeIntegrityOptions is tested. The other bits are ignored.
    /// </summary>
    private const uint CODEINTEGRITY_OPTION_TESTSIGN = 0x2;
    private const int SystemKernelDebuggerInformation = 35;
    private const int SystemCodeIntegrityInformation = 103;

    private const int SM_REMOTESESSION = 0x1000;
    private const int SM_REMOTECONTROL = 0x2001;
    private const int WTSClientProtocolType = 16;
    private const int WTSClientName = 10;
    private const int WTS_CURRENT_SESSION = -1;

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_CODEINTEGRITY_INFORMATION
    {
        public uint Length;
        public uint CodeIntegrityOptions;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_KERNEL_DEBUGGER_INFORMATION
    {
        public byte KernelDebuggerEnabled;
        public byte KernelDebuggerNotPresent;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(
        int systemInformationClass, ref SYSTEM_CODEINTEGRITY_INFORMATION info, uint length, out uint returnLength);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(
        int systemInformationClass, ref SYSTEM_KERNEL_DEBUGGER_INFORMATION info, uint length, out uint returnLength);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

    public static bool? TestSigningEnabled()
    {
        try
        {
            // Length must be set to the struct size (two uints, 8 bytes) before the call, because
            // the kernel reads it as part of the request.
            var info = new SYSTEM_CODEINTEGRITY_INFORMATION { Length = (uint)Marshal.SizeOf<SYSTEM_CODEINTEGRITY_INFORMATION>() };
            int st = NtQuerySystemInformation(SystemCodeIntegrityInformation, ref info, info.Length, out _);
            // A non-zero NTSTATUS returns null, which keeps "unknown" separate from "test signing
            // off".
            if (st != 0) return null;
            return (info.CodeIntegrityOptions & CODEINTEGRITY_OPTION_TESTSIGN) != 0;
        }
        catch { return null; }
    }

    public static bool? KernelDebuggerPresent()
    {
        try
        {
            var info = new SYSTEM_KERNEL_DEBUGGER_INFORMATION();
            int st = NtQuerySystemInformation(SystemKernelDebuggerInformation, ref info,
                (uint)Marshal.SizeOf<SYSTEM_KERNEL_DEBUGGER_INFORMATION>(), out _);
            if (st != 0) return null;
            // Only KernelDebuggerEnabled is used. KernelDebuggerNotPresent is read but not
            // consulted.
            return info.KernelDebuggerEnabled != 0;
        }
        catch { return null; }
    }

    public static bool? RemoteSession()
    {
        // A non-zero metric means true. A thrown exception is reported as unknown (null).
        try { return GetSystemMetrics(SM_REMOTESESSION) != 0; }
        catch { return null; }
    }

    public static bool? RemoteControl()
    {
        try { return GetSystemMetrics(SM_REMOTECONTROL) != 0; }
        catch { return null; }
    }

    /// <summary>WTSClientProtocolType en esta sesion: 0 consola, 1 ICA/Citrix, 2 RDP. Un valor
    /// distinto de 0 fuera de host cloud de juego es la conexion remota dedicada (design doc 12,
    /// seccion 1.3).</summary>
    public static string? SessionProtocol()
    {
        IntPtr buf = IntPtr.Zero;
        try
        {
            // n < 2 guards the Int16 read below against a buffer too short to hold the protocol
            // value.
            if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSClientProtocolType,
                out buf, out uint n) || n < 2)
            {
                return null;
            }
            // Values outside 0 to 2 map to "desconocido" rather than null, so a read that
            // succeeded is still distinguishable from a failed one.
            return Marshal.ReadInt16(buf) switch
            {
                0 => "consola",
                1 => "ica",
                2 => "rdp",
                _ => "desconocido",
            };
        }
        catch { return null; }
        finally { if (buf != IntPtr.Zero) WTSFreeMemory(buf); }
    }

    /// <summary>Nombre de la maquina cliente. En RDP es el hostname del equipo del playtester,
    /// que de aqui en adelante existe frente al panel: quien lo deshabilite ya se vendio a si
    /// mismo (design doc 12, seccion 1.3).</summary>
    public static string? RemoteClientName()
    {
        IntPtr buf = IntPtr.Zero;
        try
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSClientName,
                out buf, out uint n) || n == 0)
            {
                return null;
            }
            // The name is trimmed, and an empty or blank name becomes null, so a console session
            // reports no client name.
            string? s = Marshal.PtrToStringUni(buf)?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch { return null; }
        finally { if (buf != IntPtr.Zero) WTSFreeMemory(buf); }
    }

    /// <summary>Una entrada de la tabla ARP (design doc 11, seccion 5). Type, dentro de
    /// MIB_IPNETROW, distingue lo que el kernel aprendio por trafico real (4 = Dynamic) de lo
    /// que el sistema rellena en vivo al arrancar (3 = Static): el mapa viejo no los separaba.
    /// La IP viaja en claro porque el que la lee es un proceso local de la misma maquina; lo
    /// que llega al backend es mac_hash y same_subnet, igual que el resto de LAN.</summary>
    public readonly struct ArpEntry
    {
        public ArpEntry(byte[] mac, uint ip, int type) { Mac = mac; Ip = ip; Type = type; }
        public byte[] Mac { get; }
        public uint Ip { get; }
        public int Type { get; }
    }

    // CharSet.Ansi explicito: la declaracion va sobre bytes, y sin el el atributo queda en
    // None y depende del default del canvas (design doc 11, nota 04#49).
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MIB_IPNETROW
    {
        public int dwIndex;
        public int dwPhysAddrLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] bPhysAddr;
        public int dwAddr;
        public int dwType;
    }

    /// <summary>Tabla ARP por ASK explicito de tamano (design doc 11, seccion 5.2): el primer
    /// llamado con size 0 devuelve el tamano que hace falta, el segundo llena el buffer. Este
    /// API esta documentado para recibir buffers mas grandes de lo que lee, asi que es seguro
    /// preguntar incluso en una mac virtual de muchas uplinks.</summary>
    public static List<ArpEntry> ArpTable()
    {
        var salida = new List<ArpEntry>();
        IntPtr buf = IntPtr.Zero;
        try
        {
            int size = 0;
            // The first call uses a null buffer only to learn the required size. Its return code
            // is ignored on purpose.
            GetIpNetTable(IntPtr.Zero, ref size, false);
            if (size <= 0) return salida;

            buf = Marshal.AllocHGlobal(size);
            // If the table grows between the two calls, the second call fails and an empty list is
            // returned instead of retrying.
            if (GetIpNetTable(buf, ref size, false) != 0) return salida;

            // The buffer layout is a DWORD row count followed by fixed-size MIB_IPNETROW entries.
            int num = Marshal.ReadInt32(buf);
            IntPtr fila = buf + sizeof(int);
            int tam = Marshal.SizeOf<MIB_IPNETROW>();
            for (int i = 0; i < num; i++)
            {
                var r = Marshal.PtrToStructure<MIB_IPNETROW>(fila);
                // Only 6-byte hardware addresses are kept. Take copies the first 6 of the 8-byte
                // array.
                if (r.dwPhysAddrLen == 6 && r.bPhysAddr != null)
                    salida.Add(new ArpEntry(r.bPhysAddr.Take(6).ToArray(), (uint)r.dwAddr, r.dwType));
                fila += tam;
            }
        }
        catch { }
        finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
        // If an exception is thrown mid-loop, the entries parsed up to that point are still
        // returned.
        return salida;
    }
}
