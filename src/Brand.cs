using System.Drawing;
using System.Reflection;

namespace NorviRia;

/// <summary>
/// Identidad visual del agente: icono y logo embebidos como recursos del .exe,
/// para que panel, cartel y bandeja muestren el mismo logo.
/// </summary>
internal static class Brand
{
    /// <summary>Crédito visible en el panel.</summary>
    public const string Desarrollo = "Developed by Example Studio";

    /// <summary>Icono de la ventana y la bandeja.</summary>
    public static Icon Ventana => _ventana.Value;
    /// <summary>Icono de la bandeja, ajustado al tamaño de icono pequeño del sistema.</summary>
    public static Icon Bandeja => _bandeja.Value;
    /// <summary>Logo PNG de marca para el panel; null si no se puede cargar.</summary>
    public static System.Drawing.Image? Marca => _marca.Value;

    private static readonly Lazy<Icon> _ventana = new(() => CargarIcono());
    /// <summary>
    /// This forces the window icon to load first. If resizing fails, the tray shows the same icon
    /// object.
    /// </summary>
    private static readonly Lazy<Icon> _bandeja = new(() => AjustarABandeja(_ventana.Value));
    private static readonly Lazy<Image?> _marca = new(() => CargarImagen("elbetix-mark.png"));

    /// <summary>
    /// Resource names are looked up with the "NorviRia." prefix. A missing resource returns null
    /// rather than throwing.
    /// </summary>
    private static Stream? Recurso(string nombre)
        => Assembly.GetExecutingAssembly().GetManifestResourceStream("NorviRia." + nombre);

    private static Icon CargarIcono()
    {
        try
        {
            using var s = Recurso("elbetix.ico");
            // A missing or unreadable resource falls through to the system shield icon, so Ventana
            // never returns null.
            if (s != null) return new Icon(s);
        }
        catch { }
        return SystemIcons.Shield;
    }

    private static Icon AjustarABandeja(Icon original)
    {
        try
        {
            var tam = SystemInformation.SmallIconSize;
            // The system small icon size depends on the display DPI at first access, and the
            // result is cached from then on.
            return new Icon(original, tam.Width, tam.Height);
        }
        catch { return original; }
    }

    private static Image? CargarImagen(string nombre)
    {
        try
        {
            using var s = Recurso(nombre);
            if (s == null) return null;
            // Bitmap sobre MemoryStream propio: el Image.FromStream sobre el
            // stream del recurso deja el bitmap ligado al stream y falla al
            // renderizarlo más tarde. Así la imagen queda autónoma.
            using var ms = new MemoryStream();
            // The resource is copied whole so the stream can be rewound to position 0 for
            // decoding.
            s.CopyTo(ms);
            ms.Position = 0;
            using var orig = Image.FromStream(ms);
            // Copying into a new Bitmap detaches it from the memory stream, which is disposed on
            // return.
            return new Bitmap(orig);
        }
        catch { return null; }
    }
}
