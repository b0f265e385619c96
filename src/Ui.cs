using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorviRia;

/// <summary>
/// Colores, fuentes y piezas comunes de todos los formularios, para que todas las ventanas
/// del agente se vean iguales. <c>s</c> es la escala de pantalla que pasa cada formulario.
/// </summary>
public static class UiTheme
{
	public static readonly Color Body      = Color.White;
	public static readonly Color Text      = Color.FromArgb(31, 41, 55);
	public static readonly Color TextMuted = Color.FromArgb(107, 114, 128);
	public static readonly Color Accent    = Color.FromArgb(37, 99, 235);
	public static readonly Color Good      = Color.FromArgb(22, 128, 61);
	public static readonly Color GoodBg    = Color.FromArgb(220, 252, 231);
	public static readonly Color Warn      = Color.FromArgb(180, 83, 9);

	public static readonly Font H1      = new("Segoe UI", 15f, FontStyle.Bold);
	public static readonly Font H2      = new("Segoe UI", 10.5f, FontStyle.Bold);
	public static readonly Font Regular = new("Segoe UI", 9.5f);
	public static readonly Font Small   = new("Segoe UI", 8.5f);
	public static readonly Font Mono    = new("Consolas", 9.5f);

	/// <summary>Ancho de la barra de desplazamiento vertical del sistema.</summary>
	public static int ScrollBarWidth => SystemInformation.VerticalScrollBarWidth;

	/// <summary>Escala de la pantalla respecto a 96 ppp. Se lee de la pantalla y no de
	/// Control.DeviceDpi, que Mono no tiene.</summary>
	public static float Escala()
	{
		try { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX / 96f; }
		catch { return 1f; }
	}

	/// <summary>Cabecera de color con titulo y subtitulo, acoplada arriba.</summary>
	public static Control Header(string titulo, string subtitulo, float s)
	{
		var p = new Panel { Dock = DockStyle.Top, Height = (int)(64 * s), BackColor = Accent };
		p.Controls.Add(new Label
		{
			Text = subtitulo, Font = Small, ForeColor = Color.FromArgb(219, 234, 254), AutoSize = true,
			Location = new Point((int)(20 * s), (int)(38 * s)),
		});
		p.Controls.Add(new Label
		{
			Text = titulo, Font = H1, ForeColor = Color.White, AutoSize = true,
			Location = new Point((int)(18 * s), (int)(8 * s)),
		});
		return p;
	}

	/// <summary>Pie acoplado abajo con los botones alineados a la derecha, el primero mas a la derecha.</summary>
	public static Control Footer(float s, params Button[] botones)
	{
		var p = new FlowLayoutPanel
		{
			Dock = DockStyle.Bottom, Height = (int)(56 * s), FlowDirection = FlowDirection.RightToLeft,
			WrapContents = false, BackColor = Color.FromArgb(243, 244, 246),
			Padding = new Padding((int)(16 * s), (int)(11 * s), (int)(16 * s), 0),
		};
		foreach (var b in botones) p.Controls.Add(b);
		return p;
	}

	public static Button Primary(string texto, DialogResult resultado, float s)
	{
		var b = Boton(texto, resultado, s);
		b.BackColor = Accent;
		b.ForeColor = Color.White;
		b.FlatAppearance.BorderSize = 0;
		return b;
	}

	public static Button Secondary(string texto, DialogResult resultado, float s)
	{
		var b = Boton(texto, resultado, s);
		b.BackColor = Color.White;
		b.ForeColor = Text;
		b.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
		return b;
	}

	static Button Boton(string texto, DialogResult resultado, float s) => new()
	{
		Text = texto, DialogResult = resultado, Font = Regular, FlatStyle = FlatStyle.Flat,
		Size = new Size((int)(110 * s), (int)(34 * s)), Margin = new Padding((int)(8 * s), 0, 0, 0),
		Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
	};

	/// <summary>Bloque destacado: icono y titulo en el color dado, y debajo las lineas de texto,
	/// sobre el fondo dado y con el ancho dado.</summary>
	public static Control AccentBlock(string icono, string titulo, string[] lineas, Color color, Color fondo, int ancho, float s)
	{
		int pad = (int)(12 * s);
		var p = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = fondo, MinimumSize = new Size(ancho, 0),
			Padding = new Padding(pad), Margin = new Padding(0, 0, 0, (int)(10 * s)),
		};
		p.Controls.Add(new Label
		{
			Text = icono + "  " + titulo, Font = H2, ForeColor = color, AutoSize = true,
			Margin = new Padding(0, 0, 0, (int)(4 * s)),
		});
		foreach (var l in lineas)
			p.Controls.Add(new Label
			{
				Text = l, Font = Regular, ForeColor = Text, AutoSize = true,
				MaximumSize = new Size(ancho - pad * 2, 0), Margin = new Padding(0, 0, 0, (int)(2 * s)),
			});
		return p;
	}
}

/// <summary>
/// Casilla del codigo de vinculacion: solo letras y cifras, en mayusculas, mostradas en
/// grupos separados por guiones. Value es el codigo sin guiones.
/// </summary>
public class CodeInput : Panel
{
	private readonly int _largo, _grupo;
	private readonly TextBox _caja;
	private bool _formateando;

	public event EventHandler? ValueChanged;

	public string Value { get; private set; } = "";
	public bool Completo => Value.Length == _largo;

	public CodeInput(int largo, int grupo, float s)
	{
		_largo = largo;
		_grupo = grupo;
		int grupos = (largo + grupo - 1) / grupo;
		_caja = new TextBox
		{
			Font = new Font("Consolas", 20f, FontStyle.Bold), CharacterCasing = CharacterCasing.Upper,
			MaxLength = largo + grupos - 1, BorderStyle = BorderStyle.FixedSingle,
			TextAlign = HorizontalAlignment.Center, Width = (int)(260 * s), Location = new Point(0, 0),
		};
		_caja.TextChanged += (_, _) => Formatear();
		Controls.Add(_caja);
		Size = new Size(_caja.Width, _caja.Height);
	}

	/// <summary>Quita lo que no es letra o cifra, corta al largo y vuelve a poner los guiones.</summary>
	private void Formatear()
	{
		if (_formateando) return;
		var limpio = new string(_caja.Text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).Take(_largo).ToArray());
		var partes = Enumerable.Range(0, (limpio.Length + _grupo - 1) / _grupo)
			.Select(i => limpio.Substring(i * _grupo, Math.Min(_grupo, limpio.Length - i * _grupo)));
		_formateando = true;
		_caja.Text = string.Join("-", partes);
		_caja.SelectionStart = _caja.Text.Length;
		_formateando = false;
		if (limpio == Value) return;
		Value = limpio;
		ValueChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Deja el cursor en la casilla para escribir directamente.</summary>
	public void Enfocar() => _caja.Focus();
}

/// <summary>Imagenes redondas para la foto de perfil del jugador.</summary>
public static class Avatar
{
	/// <summary>La foto, escalada y recortada en circulo.</summary>
	public static Image Circular(Image foto, int tam)
	{
		var bmp = new Bitmap(tam, tam);
		using var g = Graphics.FromImage(bmp);
		using var ruta = new GraphicsPath();
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		ruta.AddEllipse(0, 0, tam - 1, tam - 1);
		g.SetClip(ruta);
		g.DrawImage(foto, 0, 0, tam, tam);
		return bmp;
	}

	/// <summary>Circulo de color con las iniciales del nombre (hasta dos).</summary>
	public static Image Iniciales(string? nombre, int tam)
	{
		var letras = string.Concat((nombre ?? "").Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries)
			.Take(2).Select(p => char.ToUpperInvariant(p[0])));
		var bmp = new Bitmap(tam, tam);
		using var g = Graphics.FromImage(bmp);
		using var fondo = new SolidBrush(UiTheme.Accent);
		using var fuente = new Font("Segoe UI", tam / 3f, FontStyle.Bold, GraphicsUnit.Pixel);
		using var formato = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.FillEllipse(fondo, 0, 0, tam - 1, tam - 1);
		g.DrawString(letras.Length > 0 ? letras : "?", fuente, Brushes.White, new RectangleF(0, 0, tam, tam), formato);
		return bmp;
	}
}
