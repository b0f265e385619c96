/*
 * These are the agent's dialog windows, all built in code. Each one reads a scale factor once,
 * multiplies every pixel size by it and turns automatic scaling off, then docks a fill body, a
 * footer and a header onto the form. The caller shows a form and, once it closes, reads what it
 * needs from it: the code and server from PairingForm, and the update outcome from UpdateForm. The
 * other forms only display data they are given. The fixed dialogs take their height from the
 * preferred size of their contents, capped at 92% of the primary screen's working area where they
 * check it.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace NorviRia;

/// <summary>
/// Formulario visual para vincular el PC al perfil del jugador. Pide el codigo
/// que genera la web.
/// </summary>
public class PairingForm : Form
{
	/// <summary>
	/// The same length is passed to CodeInput and interpolated into the hint label, so the input
	/// and the text telling the user how many characters to type stay in step.
	/// </summary>
	private const int LargoCodigo = 8;
	private const int TamGrupo = 4;

	private readonly CodeInput _code;
	private readonly TextBox _api;

	/// <summary>
	/// The caller reads these after the dialog closes. ApiBase trims whitespace, so stray spaces
	/// typed or pasted into the advanced field are dropped.
	/// </summary>
	public string Code => _code.Value;
	public string ApiBase => _api.Text.Trim();

	public PairingForm(string apiBase)
	{
		// Every size below is multiplied by s. With s = 1.5 the 470-pixel width becomes 705 and
		// pad becomes 30.
		float s = UiTheme.Escala();     // escala a la resolucion de pantalla
		int pad = (int)(20 * s);
		int ancho = (int)(470 * s);
		// This is the wrap width for labels: the form width minus padding on both sides and a
		// scroll bar. Text then still fits when the body panel shows its vertical bar.
		int contenido = ancho - pad * 2 - UiTheme.ScrollBarWidth;

		_code = new CodeInput(LargoCodigo, TamGrupo, s) { Margin = new Padding(0, 0, 0, (int)(8 * s)) };
		_api = new TextBox { Width = (int)(300 * s), Font = UiTheme.Regular, BorderStyle = BorderStyle.FixedSingle };

		Text            = "Vincular este PC con Elbetix";
		// The sizes are already in screen pixels through s, so automatic scaling would enlarge
		// them a second time.
		AutoScaleMode   = AutoScaleMode.None;   // el tamano ya esta en pixeles de esta pantalla
		StartPosition   = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox     = false;
		MinimizeBox     = false;
		BackColor       = UiTheme.Body;
		Icon            = Brand.Ventana;

		// The field starts with the address passed in, so a user who never opens the advanced
		// section keeps it unchanged.
		_api.Text = apiBase;
		_api.Margin = new Padding(0, 0, 0, (int)(2 * s));

		// AutoScroll lets the content scroll instead of being cut off when AjustarAlto caps the
		// height below what the stack needs.
		var body = new Panel
		{
			Dock = DockStyle.Fill,
			AutoScroll = true,
			BackColor = UiTheme.Body,
			Padding = new Padding(pad, (int)(16 * s), pad, (int)(10 * s)),
		};

		var stack = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			BackColor = Color.Transparent,
			Dock = DockStyle.Top,
		};

		// Both buttons carry a DialogResult, so clicking either one closes the modal dialog with
		// that result.
		var ok = UiTheme.Primary("Vincular", DialogResult.OK, s);
		var cancel = UiTheme.Secondary("Cancelar", DialogResult.Cancel, s);

		// El botón de vincular solo se activa con el código completo.
		void RefrescarOk()
		{
			// This runs once at construction and again on every ValueChanged, so the button's
			// state and color follow CodeInput.Completo from the start. A neutral grey replaces
			// the accent color while the button is disabled.
			ok.Enabled = _code.Completo;
			ok.BackColor = _code.Completo ? UiTheme.Accent : Color.FromArgb(193, 199, 206);
		}
		_code.ValueChanged += (_, _) => RefrescarOk();
		RefrescarOk();

		stack.Controls.Add(new Label
		{
			Text = "Abre tu perfil en Elbetix Grounds, pulsa “Vincular mi PC” y escribe aquí el código:",
			Font = UiTheme.Regular, ForeColor = UiTheme.Text, AutoSize = true,
			MaximumSize = new Size(contenido, 0),
			Margin = new Padding(0, 0, 0, (int)(16 * s)),
		});
		stack.Controls.Add(_code);
		stack.Controls.Add(new Label
		{
			Text = $"{LargoCodigo} caracteres. Caduca 5 minutos después de generarlo.",
			Font = UiTheme.Small, ForeColor = UiTheme.TextMuted, AutoSize = true,
			Margin = new Padding(0, 0, 0, (int)(16 * s)),
		});

		// Configuración avanzada: oculta, pero clara y siempre visible al pulsarla.
		var avanzado = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent,
			Visible = false, Margin = new Padding(0, (int)(8 * s), 0, 0),
		};
		// The advanced panel starts hidden and holds only the server heading and the _api box. The
		// link below is the only thing that shows or hides it.
		avanzado.Controls.Add(new Label
		{
			Text = "Servidor", Font = UiTheme.H2, ForeColor = UiTheme.Text, AutoSize = true,
			Margin = new Padding(0, 0, 0, (int)(4 * s)),
		});
		avanzado.Controls.Add(_api);

		var alternar = new LinkLabel
		{
			Text = "Configuración avanzada", Font = UiTheme.Small, LinkColor = UiTheme.TextMuted,
			ActiveLinkColor = UiTheme.Accent, LinkBehavior = LinkBehavior.HoverUnderline,
			AutoSize = true, Margin = new Padding(0),
		};

		// The link is added before the panel so the panel opens directly beneath it in the
		// top-down flow.
		stack.Controls.Add(alternar);
		stack.Controls.Add(avanzado);
		body.Controls.Add(stack);

		var footer = UiTheme.Footer(s, ok, cancel);
		var header = UiTheme.Header("Vincular este PC", "Elbetix Grounds", s);

		// Alto exacto para ver todo el formulario sin hacer scroll.
		void AjustarAlto()
		{
			// Nunca mas del 92% del alto util de la pantalla.
			int total = header.Height + stack.PreferredSize.Height + body.Padding.Top + body.Padding.Bottom + footer.Height;
			// With no primary screen the height limit is based on 900. Example: a header of 60, a
			// stack of 300, padding of 26 and a footer of 60 give 446. With a working area of 1040
			// the cap is 956, so the height is 446.
			var area = Screen.PrimaryScreen?.WorkingArea.Height ?? 900;
			int maxAlto = (int)(area * 0.92);
			ClientSize = new Size(ancho, Math.Min(total, maxAlto));
		}

		// The Fill panel is added first and the edge-docked controls after it. WinForms docks the
		// last-added control first, so the header and footer claim their edges and the body gets
		// only the space between them.
		Controls.Add(body);
		Controls.Add(footer);
		Controls.Add(header);

		// Toggling the panel changes the stack's preferred size, so the height is recomputed
		// immediately to show or drop the server field.
		alternar.LinkClicked += (_, _) =>
		{
			avanzado.Visible = !avanzado.Visible;
			alternar.Text = avanzado.Visible ? "Ocultar configuración avanzada" : "Configuración avanzada";
			AjustarAlto();
		};

		// Enter maps to the link button and Escape to the cancel button.
		AcceptButton = ok;
		CancelButton = cancel;
		// This first call comes only after every control is in place, because it reads the header
		// and footer heights and the stack's preferred size.
		AjustarAlto();
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Por encima de la web al abrirse y de vuelta detras de las apps del usuario.
		TopMost = true;
		TopMost = false;
		Activate();
		_code.Enfocar();   // deja el cursor donde se escribe para poder teclear directamente
	}
}

/// <summary>
/// Formulario visual del JSON que se envia al servidor. Se puede copiar entero.
/// </summary>
public class SnapshotForm : Form
{
	/// <summary>
	/// This shared options instance indents the output and leaves out null properties. That is why,
	/// as the label below says, fields that could not be read do not appear.
	/// </summary>
	private static readonly JsonSerializerOptions Pretty = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
	};

	/// <summary>
	/// tournamentActive only changes the wording and color of one label. The JSON comes from snap
	/// alone.
	/// </summary>
	public SnapshotForm(Snapshot snap, bool tournamentActive = false)
	{
		float s = UiTheme.Escala();
		int pad = (int)(17 * s);

		Text          = "NorviRia — Datos recolectados de este PC";
		AutoScaleMode = AutoScaleMode.None;
		ClientSize    = new Size((int)(760 * s), (int)(640 * s));
		StartPosition = FormStartPosition.CenterScreen;
		MinimumSize   = new Size((int)(560 * s), (int)(420 * s));
		BackColor     = UiTheme.Body;
		Icon          = Brand.Ventana;

		// The string is serialized once and used both for display and for the clipboard, so the
		// copy matches what was serialized.
		string json = JsonSerializer.Serialize(snap, Pretty);

		var top = new FlowLayoutPanel
		{
			Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false,
			AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = UiTheme.Body,
			Padding = new Padding(pad, (int)(12 * s), pad, (int)(10 * s)),
		};

		// These counts call Count directly, so pci, usb, net_adapters and drivers are expected to
		// be non-null here.
		top.Controls.Add(new Label
		{
			Text = $"Dispositivos PCIe: {snap.pci.Count}      " +
			       $"USB/HID: {snap.usb.Count}      " +
			       $"Adaptadores de red: {snap.net_adapters.Count}      " +
			       $"Drivers activos: {snap.drivers.Count}",
			Font = UiTheme.H2, ForeColor = UiTheme.Text, AutoSize = true,
			Margin = new Padding(0, 0, 0, (int)(5 * s)),
		});

		top.Controls.Add(new Label
		{
			Text = $"Ratones: {snap.hid_summary.mouse_count}      " +
			       $"Teclados: {snap.hid_summary.keyboard_count}      " +
			       $"Procesos contados: {snap.process_scan.Checked} " +
			       $"(coincidencias reportadas: {snap.process_scan.matches.Count})",
			Font = UiTheme.Regular, ForeColor = UiTheme.TextMuted, AutoSize = true,
			Margin = new Padding(0, 0, 0, (int)(5 * s)),
		});

		// processes and lan_peers may be null, and the ?? 0 fallback shows them as zero. The label
		// is orange-toned (Warn) in a tournament and Good outside one.
		top.Controls.Add(new Label
		{
			Text = tournamentActive
				? $"TORNEO ACTIVO — recolección ampliada encendida: se incluyen {snap.processes?.Count ?? 0} programas en ejecución y {snap.lan_peers?.Count ?? 0} equipos detectados en tu red local."
				: "Fuera de torneo — no se recoge la lista de programas ni los equipos de tu red.",
			Font = UiTheme.H2, ForeColor = tournamentActive ? UiTheme.Warn : UiTheme.Good,
			AutoSize = true, MaximumSize = new Size((int)(760 * s) - pad * 2, 0),
			Margin = new Padding(0, 0, 0, (int)(5 * s)),
		});

		top.Controls.Add(new Label
		{
			Text = "Abajo está el JSON exacto que se envía al servidor. Los campos que no se han podido leer no aparecen.",
			Font = UiTheme.Small, ForeColor = UiTheme.TextMuted, AutoSize = true,
			MaximumSize = new Size((int)(760 * s) - pad * 2, 0),
		});

		// With wrapping off and both scroll bars on, long JSON lines stay intact and scroll
		// sideways.
		var box = new TextBox
		{
			Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
			WordWrap = false, Dock = DockStyle.Fill,
			Font = UiTheme.Mono, BackColor = Color.FromArgb(250, 251, 252),
			ForeColor = UiTheme.Text, BorderStyle = BorderStyle.FixedSingle,
			Text = json.Replace("\n", Environment.NewLine),
		};

		var body = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Body, Padding = new Padding(pad, 0, pad, (int)(10 * s)) };
		body.Controls.Add(box);

		// DialogResult.None keeps the form open when copying, unlike the close button.
		var copiar = UiTheme.Secondary("Copiar JSON", DialogResult.None, s);
		copiar.Width = (int)(150 * s);
		copiar.Click += (_, _) =>
		{
			// Clipboard.SetText can throw, for example when another process holds the clipboard.
			// The catch shows a failure text on the button instead of letting the exception leave
			// the event handler.
			try { Clipboard.SetText(json); copiar.Text = "Copiado ✓"; }
			catch { copiar.Text = "No se pudo copiar"; }
		};

		var cerrar = UiTheme.Primary("Cerrar", DialogResult.OK, s);

		Controls.Add(body);
		Controls.Add(top);
		Controls.Add(UiTheme.Footer(s, cerrar, copiar));
		Controls.Add(UiTheme.Header("Datos recolectados de este PC",
			"Lectura en vivo · esto es exactamente lo que se envía", s));

		// Enter and Escape both close the window through the single close button.
		AcceptButton = cerrar;
		CancelButton = cerrar;
	}
}

/// <summary>
/// Aviso de que el PC se ha vinculado correctamente.
/// </summary>
public class WelcomeForm : Form
{
	/// <param name="perfil">Datos del jugador vinculado (puede ser null si no llegaron).</param>
	/// <param name="foto">Imagen ya descargada de su foto de perfil (puede ser null).</param>
	public WelcomeForm(PerfilJugador perfil, Image foto)
	{
		float s = UiTheme.Escala();
		int pad = (int)(22 * s);
		int ancho = (int)(470 * s);
		int contenido = ancho - pad * 2;

		// The username is preferred, then the gamertag, and the name is null when both are blank
		// or perfil is null. Example: username " " and gamertag "Ace" give "Ace".
		string nombre = !string.IsNullOrWhiteSpace(perfil?.username) ? perfil.username
			: !string.IsNullOrWhiteSpace(perfil?.gamertag) ? perfil.gamertag : null;

		Text = "Vinculado correctamente";
		AutoScaleMode = AutoScaleMode.None;
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		BackColor = UiTheme.Body;
		Icon = Brand.Ventana;

		var cuerpo = new Panel
		{
			Dock = DockStyle.Fill, BackColor = UiTheme.Body,
			Padding = new Padding(pad, (int)(18 * s), pad, (int)(10 * s)),
		};

		var stack = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Dock = DockStyle.Top,
		};

		// Foto de perfil + su nombre, para dejar claro a qué cuenta quedó vinculado.
		if (nombre != null || foto != null)
		{
			// The avatar is a square 72 pixels wide at scale 1, and the text column's width is
			// reduced by it plus its 14-pixel gap.
			int tam = (int)(72 * s);
			var quien = new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent,
				Margin = new Padding(0, 0, 0, (int)(16 * s)),
			};
			// When foto is null the block was entered because nombre is non-null, so Iniciales
			// always gets a real name here.
			quien.Controls.Add(new PictureBox
			{
				Image = foto != null ? Avatar.Circular(foto, tam) : Avatar.Iniciales(nombre, tam),
				Size = new Size(tam, tam), SizeMode = PictureBoxSizeMode.Normal,
				BackColor = Color.Transparent, Margin = new Padding(0, 0, (int)(14 * s), 0),
			});

			var textos = new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent,
				Margin = new Padding(0, (int)(10 * s), 0, 0),
			};
			// The fallback text covers the case where only a photo arrived and no usable name.
			textos.Controls.Add(new Label
			{
				Text = nombre ?? "Cuenta vinculada",
				Font = UiTheme.H1, ForeColor = UiTheme.Text, AutoSize = true,
				MaximumSize = new Size(contenido - tam - (int)(14 * s), 0),
				Margin = new Padding(0),
			});
			// The gamertag is shown as a second line only when it differs from nombre. When the
			// name itself came from the gamertag, it is not repeated.
			if (!string.IsNullOrWhiteSpace(perfil?.gamertag) && perfil.gamertag != nombre)
			{
				textos.Controls.Add(new Label
				{
					Text = perfil.gamertag, Font = UiTheme.Regular, ForeColor = UiTheme.TextMuted,
					AutoSize = true, Margin = new Padding(0, (int)(2 * s), 0, 0),
				});
			}
			quien.Controls.Add(textos);
			stack.Controls.Add(quien);
		}

		stack.Controls.Add(UiTheme.AccentBlock("✓", "¡Vinculado correctamente!",
			new[] { "Este PC ha quedado asociado a tu cuenta de Elbetix Grounds.",
			        "Ya puedes competir en torneos con premio." }, UiTheme.Good, UiTheme.GoodBg, contenido, s));

		stack.Controls.Add(new Label
		{
			Text = "NorviRia se queda en la bandeja del sistema, junto al reloj. "
				+ "Déjalo abierto mientras juegas: si se cierra a mitad de partida, queda registrado.\n\n"
				+ "Haz clic derecho en su icono para ver en cualquier momento qué se está recogiendo de tu equipo.",
			Font = UiTheme.Regular, ForeColor = UiTheme.Text, AutoSize = true,
			MaximumSize = new Size(contenido, 0), Margin = new Padding(0, (int)(4 * s), 0, (int)(6 * s)),
		});

		cuerpo.Controls.Add(stack);

		var empezar = UiTheme.Primary("Empezar", DialogResult.OK, s);
		var footer = UiTheme.Footer(s, empezar);
		var header = UiTheme.Header("Todo listo", "Elbetix Grounds", s);

		Controls.Add(cuerpo);
		Controls.Add(footer);
		Controls.Add(header);
		AcceptButton = empezar;
		CancelButton = empezar;

		// This uses the same height rule as PairingForm, computed once because nothing on this
		// form changes size afterwards.
		int total = header.Height + stack.PreferredSize.Height + cuerpo.Padding.Top + cuerpo.Padding.Bottom + footer.Height;
		var area = Screen.PrimaryScreen?.WorkingArea.Height ?? 900;
		ClientSize = new Size(ancho, Math.Min(total, (int)(area * 0.92)));
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Por encima de la web al abrirse y de vuelta detras de las apps del usuario.
		TopMost = true;
		TopMost = false;
		Activate();
	}
}

/// <summary>
/// Ventana de "Actualizando...". Descarga la version nueva, muestra el progreso
/// y deja el programa preparado para reiniciarse solo.
/// </summary>
public class UpdateForm : Form
{
	private readonly VersionResponse _v;
	/// <summary>
	/// The linked source cancels when either the external token does or Cancel is pressed, and it
	/// is disposed with the form.
	/// </summary>
	private readonly CancellationTokenSource _cts;
	private readonly ProgressBar _barra;
	private readonly Label _fase, _detalle;

	/// <summary>True si la actualizacion quedo lanzada y el programa debe cerrarse.</summary>
	public bool Ok { get; private set; }
	public string Motivo { get; private set; }

	/// <summary>True si el usuario la cancelo.</summary>
	public bool Cancelado { get; private set; }

	public UpdateForm(VersionResponse v, CancellationToken externo)
	{
		_v   = v;
		// Cancela la descarga si el propio usuario da a Cancelar, ademas de seguir
		// el cierre normal del programa.
		_cts = CancellationTokenSource.CreateLinkedTokenSource(externo);

		float s   = UiTheme.Escala();
		int pad   = (int)(20 * s);
		int ancho = (int)(470 * s);
		int cont  = ancho - pad * 2;

		Text            = "Actualizando NorviRia";
		AutoScaleMode   = AutoScaleMode.None;
		StartPosition   = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		// With no control box there is no close button, so the dialog ends only through the cancel
		// path or when the update finishes.
		ControlBox  = false;          // sin el aspa de cerrar: hasta que acabe
		BackColor   = UiTheme.Body;
		Icon        = Brand.Ventana;

		var cuerpo = new Panel
		{
			Dock = DockStyle.Fill, BackColor = UiTheme.Body,
			Padding = new Padding(pad, (int)(18 * s), pad, (int)(10 * s)),
		};
		var stack = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Dock = DockStyle.Top,
		};

		_fase = new Label { Text = "Preparando…", Font = UiTheme.H2, ForeColor = UiTheme.Text,
			AutoSize = true, MaximumSize = new Size(cont, 0), Margin = new Padding(0, 0, 0, (int)(10 * s)) };

		// The bar starts in marquee mode because the download size is unknown until the first
		// progress report with a total.
		_barra = new ProgressBar { Width = cont, Height = (int)(20 * s), Style = ProgressBarStyle.Marquee,
			MarqueeAnimationSpeed = 30, Margin = new Padding(0, 0, 0, (int)(8 * s)) };

		_detalle = new Label { Text = "Versión " + v.latest, Font = UiTheme.Small, ForeColor = UiTheme.TextMuted,
			AutoSize = true, MaximumSize = new Size(cont, 0), Margin = new Padding(0, 0, 0, (int)(4 * s)) };

		stack.Controls.Add(_fase);
		stack.Controls.Add(_barra);
		stack.Controls.Add(_detalle);
		cuerpo.Controls.Add(stack);

		var cancelar = UiTheme.Secondary("Cancelar", DialogResult.Cancel, s);
		// The button disables itself so the token is cancelled only once. The form does not close
		// here; OnShown closes it after DescargarYLanzar returns.
		cancelar.Click += (_, _) => { cancelar.Enabled = false; _fase.Text = "Cancelando…"; _cts.Cancel(); };
		var footer = UiTheme.Footer(s, cancelar);
		var header = UiTheme.Header("Actualizando NorviRia", Collector.AgentVersion + " → " + v.latest, s);

		Controls.Add(cuerpo);
		Controls.Add(footer);
		Controls.Add(header);
		CancelButton = cancelar;
		// Setting CancelButton gives the button DialogResult.Cancel. With None, Cancel and Escape
		// only cancel the download, and the form closes once the results are set.
		cancelar.DialogResult = DialogResult.None;

		// The height is taken once from the contents and has no screen cap, since the stack holds
		// only three short rows.
		ClientSize = new Size(ancho, header.Height + stack.PreferredSize.Height
			+ cuerpo.Padding.Top + cuerpo.Padding.Bottom + footer.Height);
	}

	/// <summary>
	/// The download starts only once the window is visible. Awaiting on the UI thread means the
	/// results are assigned and Close is called on that thread.
	/// </summary>
	protected override async void OnShown(EventArgs e)
	{
		base.OnShown(e);

		// Progress captures the UI synchronization context when it is created here, so its
		// callback can update the bar and labels directly.
		var progreso = new Progress<(long Hechos, long? Total)>(p =>
		{
			// Once a positive total is known the bar switches to continuous, one time, and shows a
			// clamped percentage. Example: 3,145,728 of 10,485,760 bytes gives 30, with the text
			// "3.0 de 10.0 MB" using the current culture's decimal separator.
			if (p.Total is > 0)
			{
				if (_barra.Style != ProgressBarStyle.Continuous)
				{
					_barra.Style = ProgressBarStyle.Continuous;
					_barra.Maximum = 100;
				}
				_barra.Value = (int)Math.Clamp(p.Hechos * 100 / p.Total.Value, 0, 100);
				_detalle.Text = $"{Mb(p.Hechos)} de {Mb(p.Total.Value)} MB  ·  versión {_v.latest}";
			}
			else
			{
				// With no usable total, only the downloaded amount is shown and the bar style is
				// left as it is.
				_detalle.Text = Mb(p.Hechos) + " MB  ·  versión " + _v.latest;
			}
		});

		var r = await Updater.DescargarYLanzar(_v, progreso, f => Fase(f), _cts.Token);
		Ok       = r.Ok;
		Motivo   = r.Motivo;
		Cancelado = r.Cancelado;
		// The properties are set before Close, so a caller reading them after ShowDialog returns
		// sees the final outcome.
		Close();
	}

	private void Fase(string texto)
	{
		_fase.Text = texto;
		// Mientras comprueba o verifica, la barra avanza a trompichones.
		if (!texto.StartsWith("Descargando", StringComparison.Ordinal))
			_barra.Style = ProgressBarStyle.Marquee;
	}

	private static string Mb(long bytes)
		=> (bytes / 1024.0 / 1024.0).ToString("n1");

	protected override void Dispose(bool disposing)
	{
		if (disposing) _cts.Dispose();
		base.Dispose(disposing);
	}
}

/// <summary>
/// Panel del agente: estado de la vinculacion y de la sesion, ultimo reporte y las ultimas
/// lineas del log en memoria.
/// </summary>
public class DashboardForm : Form
{
	public DashboardForm(EstadoAgente estado)
	{
		float s   = UiTheme.Escala();
		int pad   = (int)(17 * s);
		int ancho = (int)(640 * s);

		Text          = "NorviRia — Panel";
		AutoScaleMode = AutoScaleMode.None;
		ClientSize    = new Size(ancho, (int)(560 * s));
		StartPosition = FormStartPosition.CenterScreen;
		MinimumSize   = new Size((int)(480 * s), (int)(400 * s));
		BackColor     = UiTheme.Body;
		Icon          = Brand.Ventana;

		var header = UiTheme.Header("NorviRia", "Versión " + Collector.AgentVersion, s);
		// El logo, cuando carga, a la derecha de la cabecera.
		if (Brand.Marca != null)
		{
			int tam = (int)(48 * s);
			// The logo is placed by absolute position: pad pixels from the header's right edge and
			// centered vertically as (header.Height - tam) / 2.
			header.Controls.Add(new PictureBox
			{
				Image = Brand.Marca, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(tam, tam),
				Location = new Point(ancho - tam - pad, (header.Height - tam) / 2),
				BackColor = Color.Transparent,
			});
		}

		// Only a null username falls through to the gamertag, and "cuenta sin perfil" is used when
		// both are null or there is no profile.
		string quien = estado.Perfil?.username ?? estado.Perfil?.gamertag ?? "cuenta sin perfil";
		// An error takes precedence over the last report time. Example: a report at 14:05:09 with
		// no tier reads "Último reporte: 14:05:09 · nivel sin calificar".
		string reporte = estado.UltimoError != null ? "Último error: " + estado.UltimoError
			: estado.UltimoReporte is { } t ? $"Último reporte: {t:HH:mm:ss} · nivel {estado.UltimoTier ?? "sin calificar"}"
			: "Todavía no se ha enviado ningún reporte.";

		var top = new FlowLayoutPanel
		{
			Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false,
			AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = UiTheme.Body,
			Padding = new Padding(pad, (int)(12 * s), pad, (int)(8 * s)),
		};
		// Each tuple becomes one label with its own text, font and color, stacked top-down in this
		// order.
		foreach (var (texto, fuente, color) in new[]
		{
			(estado.Vinculado ? "Vinculado a " + quien : "Este PC no está vinculado", UiTheme.H2, estado.Vinculado ? UiTheme.Good : UiTheme.Warn),
			(estado.SesionId is { } id ? $"Sesión {id} · " + (estado.TorneoActivo ? "torneo activo" : "fuera de torneo") : "Sin sesión abierta", UiTheme.Regular, UiTheme.Text),
			(reporte, UiTheme.Regular, estado.UltimoError != null ? UiTheme.Warn : UiTheme.TextMuted),
		})
		{
			top.Controls.Add(new Label
			{
				Text = texto, Font = fuente, ForeColor = color, AutoSize = true,
				MaximumSize = new Size(ancho - pad * 2, 0), Margin = new Padding(0, 0, 0, (int)(4 * s)),
			});
		}

		// Las lineas mas nuevas al final, con el cursor alli para verlas al abrir.
		var log = new TextBox
		{
			Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
			Dock = DockStyle.Fill, Font = UiTheme.Mono, BackColor = Color.FromArgb(250, 251, 252),
			ForeColor = UiTheme.Text, BorderStyle = BorderStyle.FixedSingle,
			Text = string.Join(Environment.NewLine, Log.Ultimas()),
		};
		log.SelectionStart = log.Text.Length;
		var cuerpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Body, Padding = new Padding(pad, 0, pad, (int)(10 * s)) };
		cuerpo.Controls.Add(log);

		var cerrar = UiTheme.Primary("Cerrar", DialogResult.OK, s);
		// The explicit Close also closes the window when it is shown modelessly, where the
		// button's DialogResult alone would not.
		cerrar.Click += (_, _) => Close();
		var footer = UiTheme.Footer(s, cerrar);
		footer.Controls.Add(new Label
		{
			Text = Brand.Desarrollo, Font = UiTheme.Small, ForeColor = UiTheme.TextMuted, AutoSize = true,
			Margin = new Padding(0, (int)(10 * s), (int)(16 * s), 0),
		});

		Controls.Add(cuerpo);
		Controls.Add(top);
		Controls.Add(footer);
		Controls.Add(header);
		AcceptButton = cerrar;
		CancelButton = cerrar;
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Clearing ActiveControl leaves no control focused when the window opens.
		ActiveControl = null;
	}
}
