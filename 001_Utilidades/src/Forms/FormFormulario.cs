/*
 * Builds a modal data-entry dialog from a list of ConfiguracionElementos, one table row per field,
 * and exposes the entered values keyed by field id. A static ConfiguracionFormulario, reloaded
 * from a binary file on each construction, keeps the last accepted values of every form under the
 * key title plus text, and these prefill fields whose valor is null. Buttons and radio buttons
 * store their value in dicValores when clicked, while other controls are read when Aceptar runs.
 * Accepting checks required fields, saves the values and sets DialogResult.OK, after which callers
 * read results through GetValor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Utilidades.Forms {

	public class FormFormulario :Form {

		/// <summary>
		/// Eje puts the caption left and the field right, with captions right-aligned and fields
		/// left-aligned on a shared axis; Centro stacks caption above field, both centered.
		/// </summary>
		public enum Aspecto {
			Eje,
			Centro
		}

		/// <summary>
		/// These statics apply to every form built afterwards, so changing them affects all later
		/// dialogs.
		/// </summary>
		public static bool fondoImagen = true;
		public static int tamañoFuenteTexto = 14;
		public static int tamañoFuenteElemento = 12;
		public static int tamañoNumeros = 50;
		/// <summary>
		/// Prefix to which the file extension is appended to locate the saved-values file.
		/// </summary>
		public static string pathConf = null;
		/// <summary>
		/// Shared by all instances; if reading the file fails, the copy already in memory is kept.
		/// </summary>
		public static ConfiguracionFormulario confFormulario = null;
		[Serializable]
		public class ConfiguracionFormulario {
			/// <summary>
			/// The outer key is the form title concatenated with its text, so two forms with the
			/// same title but different text keep separate values.
			/// </summary>
			public Dictionary<string, Dictionary<string, string>> dicFormularioValor; // <tituloFormulario, <id, texto>>
		}

		private string tituloFormulario;
		private string texto;
		/// <summary>
		/// Holds button, radio and file values as they are chosen, then every control's value after
		/// Aceptar; combos also add an "id_INDEX" entry.
		/// </summary>
		public Dictionary<string, string> dicValores = new Dictionary<string, string>(); // <id, texto> 
		/// <summary>
		/// Maps each created control to its definition; Aceptar and the click handlers look
		/// controls up here.
		/// </summary>
		private Dictionary<Control, ConfiguracionElementos> dicControlConfElementos = new Dictionary<Control, ConfiguracionElementos>();

		/// <summary>
		/// Any Aspecto value other than Eje or Centro builds no controls at all.
		/// </summary>
		public FormFormulario(Aspecto aspecto, int ancho, string titulo, string texto, List<ConfiguracionElementos> listElementos) {
			switch (aspecto) {
				case Aspecto.Eje:
					InitializeComponent(ancho, PosicionElemento.InfoIzquierdaElementoDerecha, AlinearElemento.Eje, AlinearElemento.Eje, titulo, texto, listElementos);
					break;
				case Aspecto.Centro:
					InitializeComponent(ancho, PosicionElemento.InfoArribaElementoAbajo, AlinearElemento.Centro, AlinearElemento.Centro, titulo, texto, listElementos);
					break;
			}
		}

		/// <summary>
		/// Passing PosicionElemento.NoDefinido keeps each element's own posicionElemento instead of
		/// overriding it.
		/// </summary>
		public FormFormulario(int ancho, PosicionElemento posicionElemento, AlinearElemento alinearInfo, AlinearElemento alinearElemento, string titulo, string texto, List<ConfiguracionElementos> listElementos) {
			InitializeComponent(ancho, posicionElemento, alinearInfo, alinearElemento, titulo, texto, listElementos);
		}

		/// <summary>
		/// Creates an empty configuration when no file exists and nothing was loaded before, so
		/// confFormulario is never null afterwards.
		/// </summary>
		private void CargaConfFormulario() {
			if (System.IO.File.Exists(pathConf + Propiedades.ExtAppConfigUsuarioNoTransferible)) {
				try {
					confFormulario = Files.DeserializeBin<ConfiguracionFormulario>(pathConf + Propiedades.ExtAppConfigUsuarioNoTransferible);
				}
				catch (Exception ex) {
					Log.Error(ex);
				}
			}
			if (confFormulario == null) {
				confFormulario = new ConfiguracionFormulario() {
					dicFormularioValor = new Dictionary<string, Dictionary<string, string>>()
				};
			}
		}

		/// <summary>
		/// Write errors are only logged, so accepting the form still succeeds.
		/// </summary>
		private void GuardaConfFormulario() {
			try {
				Files.SerializeBin(confFormulario, pathConf + Propiedades.ExtAppConfigUsuarioNoTransferible);
			}
			catch (Exception ex) {
				Log.Error(ex);
			}
		}

		/// <summary>
		/// Si elemento[i].aceptar == true, este elemento es el que acepta los datos del formulario (pulsar tecla enter).
		/// Si está en null o no se establece en ningún elemento, se activa el botón aceptar del formulario (por defecto).
		/// </summary>
		private void InitializeComponent(int ancho, PosicionElemento posicionElemento, AlinearElemento alinearInfo, AlinearElemento alinearElemento, string titulo, string texto, List<ConfiguracionElementos> listElementos) {
			InitializeComponent();

			CargaConfFormulario();

			tituloFormulario = titulo;
			this.texto = texto;

			//Panel principal
			Width = ancho;

			//Textos
			tableLayoutPanel.Width = panel.Width - 30;
			tableLayoutPanel.Location = new Point(15, tableLayoutPanel.Location.Y);
			if(!String.IsNullOrEmpty(titulo)) {
				Text = titulo;
			}
			if(fondoImagen) {
				panel.BackgroundImage = Utilidades.Properties.Resources.fondo1;
			}
			if(lblInfo.Font.Size != tamañoFuenteTexto) {
				lblInfo.Font = new Font(lblInfo.Font.FontFamily, tamañoFuenteTexto);
			}
			if(String.IsNullOrEmpty(texto)) {
				lblInfo.Visible = false;
				tableLayoutPanel.Location = new Point(tableLayoutPanel.Location.X, 20);
			}
			else {
				CambiarTexto(texto);
			}
			tableLayoutPanel.MaximumSize = new Size(panel.Width - (tableLayoutPanel.Location.X * 2), 9999);

			//LlenarPanel
			tableLayoutPanel.RowCount = 0;
			tableLayoutPanel.ColumnCount = 1;
			Font fuenteCaptionLabel = new Font(lblInfo.Font.FontFamily, tamañoFuenteElemento, System.Drawing.FontStyle.Bold);
			Dictionary<string, string> dicTextos = Util.GetValorDic(confFormulario.dicFormularioValor, titulo + texto, new Dictionary<string, string>());
			foreach (ConfiguracionElementos conf in listElementos) {
				if(posicionElemento != PosicionElemento.NoDefinido) {
					conf.posicionElemento = posicionElemento;
				}
				tableLayoutPanel.RowCount++;

				//Label de información de elemento
				if(!Test.IsEmpty(conf.texto) && conf.tipoElemento != TipoElemento.radioButton) {
					switch (conf.posicionElemento) {
						case PosicionElemento.InfoIzquierdaElementoDerecha:
							AnchorStyles lblAnchor = AnchorStyles.None;
							ContentAlignment lblAlinear = ContentAlignment.MiddleLeft;
							switch (alinearInfo) {
								case AlinearElemento.Izquierda:
									lblAnchor = AnchorStyles.Left;
									lblAlinear = ContentAlignment.MiddleLeft;
									break;
								case AlinearElemento.Centro:
									lblAnchor = AnchorStyles.Bottom;
									lblAlinear = ContentAlignment.MiddleCenter;
									break;
								case AlinearElemento.Derecha:
								case AlinearElemento.Eje:
								case AlinearElemento.Ninguno:
									lblAnchor = AnchorStyles.Right;
									lblAlinear = ContentAlignment.MiddleRight;
									break;
							}
							tableLayoutPanel.Controls.Add(new Label() {
								Text = conf.texto,
								Font = fuenteCaptionLabel,
								AutoSize = true,
								TextAlign = lblAlinear,
								Anchor = lblAnchor,
							}, 0, tableLayoutPanel.RowCount - 1);
							tableLayoutPanel.ColumnCount = 2;
							break;
						case PosicionElemento.InfoArribaElementoAbajo:
							AnchorStyles lblAnchor2 = AnchorStyles.None;
							ContentAlignment lblAlinear2 = ContentAlignment.MiddleLeft;
							switch (alinearInfo) {
								case AlinearElemento.Ninguno:
								case AlinearElemento.Izquierda:
									lblAnchor2 = AnchorStyles.Left;
									lblAlinear2 = ContentAlignment.MiddleLeft;
									break;
								case AlinearElemento.Centro:
								case AlinearElemento.Eje:
									lblAnchor2 = AnchorStyles.Bottom;
									lblAlinear2 = ContentAlignment.MiddleCenter;
									break;
								case AlinearElemento.Derecha:
									lblAnchor2 = AnchorStyles.Right;
									lblAlinear2 = ContentAlignment.MiddleRight;
									break;
							}
							Label lab = new Label() {
								Text = conf.texto,
								Font = fuenteCaptionLabel,
								AutoSize = true,
								TextAlign = lblAlinear2,
								Anchor = lblAnchor2,
								MaximumSize = tableLayoutPanel.MaximumSize,
							};
							if(tableLayoutPanel.RowCount > 1) {
								lab.Margin = new Padding(0, 4, 0, 0);
							}
							tableLayoutPanel.Controls.Add(lab, 0, tableLayoutPanel.RowCount - 1);
							tableLayoutPanel.RowCount++;
							break;
					}
				}

				AnchorStyles anchorElemento = AnchorStyles.None;
				switch (alinearElemento) {
					case AlinearElemento.Ninguno:
					case AlinearElemento.Izquierda:
					case AlinearElemento.Eje:
						anchorElemento = AnchorStyles.Left;
						break;
					case AlinearElemento.Centro:
						anchorElemento = AnchorStyles.Bottom;
						break;
					case AlinearElemento.Derecha:
						anchorElemento = AnchorStyles.Right;
						break;
				}

				if (conf.valor == null) {
					conf.valor = Util.GetValorDic<string, string>(dicTextos, conf.id, null); //valor guardado si no se ha establecido valor
				}
				Control control = null;
				switch (conf.tipoElemento) {
					case TipoElemento.textBox:
						control = new TextBox() {
							Font = fuenteCaptionLabel,
							Text = Conv.NullToEmpty(conf.valor),
						};
						break;
					case TipoElemento.label:
						control = new Label() {
							Font = fuenteCaptionLabel,
							Text = conf.valor,
						};
						break;
					case TipoElemento.numericUpDown:
						NumericUpDown num = new NumericUpDown() {
							Font = fuenteCaptionLabel,
						};
						control = num;
						try {
							num.Minimum = (decimal)Conv.Null(conf.min, 0);
						}
						catch {
							// ignored
						}
						try {
							num.Maximum = (decimal)Conv.Null(conf.max, 99999);
						}
						catch {
							// ignored
						}
						if(conf.tamaño > 0 || tamañoNumeros > 0) {
							num.MaximumSize = new Size(Math.Max(conf.tamaño, tamañoNumeros), 999);
						}
						num.Value = (decimal)Conv.Num(conf.valor, (double)num.Minimum);
						break;
					case TipoElemento.comboBox:
						ComboboxAuto comb = new ComboboxAuto() {
							Font = fuenteCaptionLabel,
						};
						control = comb;
						if(!String.IsNullOrEmpty(conf.valor)) {
							comb.setSelectedValue = conf.valor;
						}
						comb.Inicializa(conf.list, false);
						if(conf.aceptar) {
							comb.aceptar += btnAceptar_parameterizado;
						}
						break;
					case TipoElemento.checkBox:
						control = new CheckBox() {
							Font = fuenteCaptionLabel,
							Text = (conf.posicionElemento == PosicionElemento.SoloElemento) ? conf.texto : String.Empty,
							Checked = Conv.Bool(conf.valor),
						};
						control.Anchor = anchorElemento;
						if(conf.posicionElemento == PosicionElemento.SoloElemento || (conf.posicionElemento == PosicionElemento.InfoArribaElementoAbajo && Test.IsEmpty(conf.texto))) {
							if(tableLayoutPanel.RowCount > 1) {
								control.Margin = new Padding(control.Margin.Top, 12, control.Margin.Right, control.Margin.Bottom);
							}
						}
						break;
					case TipoElemento.file:
						Button btnFile = new Button() {
							Font = fuenteCaptionLabel,
							Text = (conf.posicionElemento == PosicionElemento.SoloElemento) ? conf.texto : "Archivos...",
						};
						control = btnFile;
						control.Height = 30;
						if(!String.IsNullOrEmpty(conf.valor)) {
							btnFile.Text = conf.valor.Contains(";") ? $"<{conf.valor.Split(';').Length}> archivo(s)" : System.IO.Path.GetFileName(conf.valor);
							Util.SetValorDic(dicValores, conf.id, conf.valor);
						}
						btnFile.Click += (c, d) => {
							using (OpenFileDialog dialog = new OpenFileDialog()) {
								dialog.InitialDirectory = conf.fileInitialDirectory;
								dialog.Filter = conf.fileFilter;
								dialog.Multiselect = conf.multi;
								if (dialog.ShowDialog() == DialogResult.OK) {
									btnFile.Text = dialog.FileNames.Length > 1 ? $"<{dialog.FileNames.Length}> archivo(s)" : System.IO.Path.GetFileName(dialog.FileNames[0]);
									Util.SetValorDic(dicValores, btnFile.Tag as string, string.Join(";", dialog.FileNames));
								}
							}
						};
						break;
					case TipoElemento.boton:
						if(conf.list == null) {
							conf.list = new List<string>() { conf.texto };
						}
						for (int i = 0; i < conf.list.Count; i++) {
							Button btn = new Button() {
								Font = new Font(fuenteCaptionLabel, FontStyle.Bold),
								Text = conf.list[i],
								BackColor = Color.LightBlue,
								FlatStyle = FlatStyle.Flat,
								AutoSize = true,
							};
							control = btn;
							btn.FlatAppearance.BorderColor = Color.Black;
							btn.FlatAppearance.BorderSize = 3;
							control.Height = 30;
							if(conf.valor == conf.list[i] || (conf.list.Count == 1 && Conv.Bool(conf.valor))) {
								Util.SetValorDic(dicValores, conf.id, btn.Text);
								btn.Focus();
							}
							btn.Click += LinkBoton;
							control.Tag = conf.id;
							if(control.Margin.Top == control.Margin.Bottom) {
								control.Margin = new Padding(control.Margin.Top, 5, control.Margin.Right, control.Margin.Bottom);
							}
							tableLayoutPanel.Controls.Add(control, tableLayoutPanel.ColumnCount - 1, tableLayoutPanel.RowCount - 1);
							if(i < conf.list.Count - 1) {
								tableLayoutPanel.RowCount++;
							}
							if(control.MaximumSize != Size.Empty) {
								control.Anchor = anchorElemento;
							}
							else {
								control.Dock = DockStyle.Fill;
							}
							dicControlConfElementos.Add(control, conf);
						}
						continue;
					case TipoElemento.radioButton:
						//Agrupa Radio
						if(conf.list == null) {
							conf.list = new List<string>() { conf.texto };
						}
						GroupBox gb = new GroupBox() {
							Font = fuenteCaptionLabel,
							Text = conf.texto,
							Dock = DockStyle.Fill,
							Padding = new Padding(10, 10, 10, 0)
						};
						tableLayoutPanel.Controls.Add(gb, tableLayoutPanel.ColumnCount - 1, tableLayoutPanel.RowCount - 1);
						TableLayoutPanel tlpRadio = new TableLayoutPanel() {
							ColumnCount = 1,
							RowCount = conf.list.Count,
							Dock = DockStyle.Fill,
						};
						gb.Controls.Add(tlpRadio);
						//Parametros Radio
						for (int i = 0; i < conf.list.Count; i++) {
							RadioButton rb = new RadioButton() {
								Font = fuenteCaptionLabel,
								Text = conf.list[i],
								Margin = new Padding(0, 0, 0, 10),
							};
							control = rb;
							if(conf.valor == conf.list[i] || (conf.list.Count == 1 && Conv.Bool(conf.valor))) {
								Util.SetValorDic(dicValores, conf.id, rb.Text);
								rb.Checked = true;
							}
							rb.Click += LinkRadio;
							control.Tag = conf.id;
							if(control.Margin.Top == control.Margin.Bottom) {
								control.Margin = new Padding(control.Margin.Top, 5, control.Margin.Right, control.Margin.Bottom);
							}
							tlpRadio.Controls.Add(control, 0, i);
							if(control.MaximumSize != Size.Empty) {
								control.Anchor = anchorElemento;
							}
							else {
								control.Dock = DockStyle.Fill;
							}
							dicControlConfElementos.Add(control, conf);
						}
						gb.MinimumSize = new Size(0, tlpRadio.Controls[tlpRadio.Controls.Count - 1].Location.Y + tlpRadio.Controls[tlpRadio.Controls.Count - 1].Height + 10);
						continue;
				}
				control.Tag = conf.id;
				if(control.Margin.Top == control.Margin.Bottom) {
					control.Margin = new Padding(control.Margin.Top, 5, control.Margin.Right, control.Margin.Bottom);
				}
				tableLayoutPanel.Controls.Add(control, tableLayoutPanel.ColumnCount - 1, tableLayoutPanel.RowCount - 1);
				if(control.MaximumSize != Size.Empty) {
					control.Anchor = anchorElemento;
				}
				else {
					control.Dock = DockStyle.Fill;
				}
				dicControlConfElementos.Add(control, conf);
			}

			//Botones
			flpBotones.Location = new Point(panel.Width / 2 - flpBotones.Width / 2, tableLayoutPanel.Location.Y + tableLayoutPanel.Height + 4);

			//Si es un solo elemento booleano (ej. MessageBoxs "Acertar" o "New/Open/Cancel"
			if(listElementos.Count == 1 && listElementos[0].aceptar) {
				flpBotones.Visible = false;
				Height = flpBotones.Location.Y + 40;
			}
			else {
				Height = flpBotones.Location.Y + flpBotones.Height + 20 + 40;
			}
		}

		#region CONTROLES

		/// <summary>Cambia el texto de label al más grande posible</summary>
		public void CambiarTexto(string texto, params string[] param) {
			// Formatting runs only when arguments are given, so text containing braces is shown
			// unchanged otherwise.
			if(param != null && param.Length > 0) {
				texto = String.Format(texto, param);
			}
			lblInfo.Text = texto;
			// Used as the minimum width, so the form is at least about 320 pixels wide once Width
			// is set to the measured width plus 20.
			int paddingLabel = 300; //FEO-aproximado
			Point textSize = GetTamTexto(lblInfo, 700, 700, paddingLabel);
			if(textSize.X > 0) {
				if(lblInfo.Width != textSize.X) {
					Width = textSize.X + 20;
				}
				lblInfo.Height = textSize.Y;
			}
		}

		/// <summary>Establece el Size más adecuado para el control y el texto que contenga</summary>
		/// <param name="control">Control con el texto</param>
		/// <param name="ancho">Ancho máximo</param>
		/// <param name="alto">Alto máximo opcional</param>
		/// <param name="anchoMin">Ancho mínimo opcional</param>
		/// <returns>Nuevo tamaño del Control</returns>
		private Point GetTamTexto(Control control, int ancho, int alto = 0, int anchoMin = 0) {
			return GetTamTexto(control.Text, control.Font, ancho, alto, anchoMin, control.Padding);
		}

		/// <summary>
		/// Example with lblInfo padding 20,20,20,0, ancho 700, alto 700: ancho becomes 650 and alto
		/// 670; a single line measuring 1300×22 gives altoString 24, lineasApox 2, height 24+48=72,
		/// width capped at 650, returning 700×102 after the padding is added back.
		/// </summary>
		private Point GetTamTexto(string texto, Font fuente, int ancho, int alto = 0, int anchoMin = 0, Padding padding = new Padding()) {
			Point ret = Point.Empty;
			if(anchoMin > 0 && ancho < anchoMin) {
				ancho = anchoMin;
			}
			if(padding != Padding.Empty) {
				ancho -= padding.Left + padding.Right + 10;
				if(alto > 0) {
					alto -= padding.Top + padding.Bottom + 10;
				}
			}
			using (Graphics graphics = this.CreateGraphics()) {
				int anchoMaxTexto = ancho;
				// Counts explicit lines so the height of one line can be estimated as altoString
				// divided by this count.
				int numeroIntros = texto.Split('\n').Length;
				SizeF sizeText = graphics.MeasureString(texto, fuente);
				int altoString = (int)Math.Ceiling(sizeText.Height) + (numeroIntros * 2);
				int anchoString = (int)Math.Ceiling(sizeText.Width);
				// Estimates how many extra wrapped lines the text needs at the allowed width.
				int lineasApox = (int)Math.Floor(sizeText.Width / (double)anchoMaxTexto);
				if(lineasApox > 0) {
					altoString += lineasApox * (altoString / numeroIntros);
				}
				if(anchoMin > 0 && anchoString < anchoMin) {
					anchoString = anchoMin;
				}
				ret = new Point(anchoString > anchoMaxTexto ? anchoMaxTexto : anchoString, alto > 0 && altoString > alto ? alto : altoString);
				if(padding != Padding.Empty) {
					ret.X += padding.Left + padding.Right + 10;
					ret.Y += padding.Top + padding.Bottom + 10;
				}
			}
			return ret;
		}

		private void panel_Paint(object sender, PaintEventArgs e) {
			try {
				Panel p = sender as Panel;
				// Draws a dashed frame 2 pixels inside the panel edge and a solid one around its
				// display rectangle.
				System.Windows.Forms.ControlPaint.DrawBorder(e.Graphics, new Rectangle(2, 2, p.Width - 4, p.Height - 4), Color.Black, System.Windows.Forms.ButtonBorderStyle.Dashed);
				System.Windows.Forms.ControlPaint.DrawBorder(e.Graphics, p.DisplayRectangle, Color.Black, System.Windows.Forms.ButtonBorderStyle.Solid);
			}
			catch (Exception ex) {
				Log.Error(ex);
			}
		}

		private void FormFormulario_FormClosing(object sender, FormClosingEventArgs e) {
			Log.Debug($"Cierre de Formulario accionado por: {e.CloseReason}");
		}

		/// <summary>
		/// Starts from the saved values of this form, overlays dicValores, then reads each control;
		/// the first failing required field returns without saving and leaves the dialog open.
		/// </summary>
		private void btnAceptar_Click(object sender, EventArgs e) {
			Dictionary<string, string> dicTextos = Util.GetValorDic(confFormulario.dicFormularioValor, tituloFormulario + texto, new Dictionary<string, string>());
			foreach (KeyValuePair<string, string> kv in dicValores) {
				Util.SetValorDic(dicTextos, kv.Key, kv.Value);
			}
			foreach (Control c in tableLayoutPanel.Controls) {
				if(!btnAceptar_ControlRecursivo(dicTextos, c)) {
					return;
				}
			}
			//AceptarFormulario
			Util.SetValorDic(confFormulario.dicFormularioValor, tituloFormulario + texto, dicTextos);
			GuardaConfFormulario();
			UtilForm.SetDialogResult(this, DialogResult.OK);
		}

		/// <summary>Añade los valores de los Controles recursivamente del contenedor</summary>
		private bool btnAceptar_ControlRecursivo(Dictionary<string, string> dicTextos, Control control) {
			// A radio group is a GroupBox holding a TableLayoutPanel, so the radios inside are
			// visited instead of the boxes themselves.
			if(control is GroupBox || control is TableLayoutPanel) {
				//Si es un grupo de Radios
				foreach (Control subControl in control.Controls) {
					if(!btnAceptar_ControlRecursivo(dicTextos, subControl)) {
						return false;
					}
				}
				return true;
			}
			// Caption labels and other untagged controls carry no value.
			if(control.Tag == null) {
				return true;
			}
			// Every tagged control was registered here while the form was built.
			ConfiguracionElementos confElemento = dicControlConfElementos[control];
			string valor = null;
			string texto = null;
			// Their value was already stored in dicValores when clicked or prefilled; a required
			// one with none goes on to the check below.
			if((confElemento.tipoElemento == TipoElemento.boton || confElemento.tipoElemento == TipoElemento.radioButton)) {
				//Valor prerellenado...
				if(!confElemento.obligatorio || !Test.IsEmpty(Util.GetValorDic(dicValores, control.Tag as string, null))) {
					return true;
				}
			}
			else if(control is TextBox) {
				TextBox tb = control as TextBox;
				valor = tb.Text;
			}
			else if(control is NumericUpDown) {
				NumericUpDown num = control as NumericUpDown;
				// An empty box leaves valor null, so a required numeric field fails the check
				// below.
				if(!Test.IsEmpty(num.Text)) {
					valor = num.Value.ToString();
				}
			}
			else if(control is ComboboxAuto) {
				ComboboxAuto comb = control as ComboboxAuto;
				// Stores the position in the original list, then keeps only the part after the
				// last separadorLista as the value; the whole item is remembered for the next time.
				int index = comb.listOriginal.IndexOf((string)comb.SelectedValue);
				if(index != -1) {
					Util.SetValorDic(dicValores, (control.Tag as string) + "_INDEX", index.ToString());
					valor = texto = comb.listOriginal[index];
					if(valor.Contains(ComboboxAuto.separadorLista)) {
						valor = valor.Substring(valor.LastIndexOf(ComboboxAuto.separadorLista) + ComboboxAuto.separadorLista.Length);
					}
				}
			}
			else if(control is CheckBox) {
				CheckBox chk = control as CheckBox;
				// Always "True" or "False", so a required checkbox never fails the check.
				valor = chk.Checked.ToString();
			}
			else if(control is Button) {
				// File buttons get their value from the file dialog, which joins several paths
				// with ';'.
				valor = Util.GetValorDic(dicValores, control.Tag as string, null);
			}
			// Shows a message and returns false, stopping the whole accept.
			if(confElemento.obligatorio && Test.IsEmpty(valor)) {
				PeticionUsuario.Mensaje(this, "Elemento(s) vaciio(s) incorrecto(s)", MessageBoxButtons.OK);
				return false;
			}
			Util.SetValorDic(dicValores, control.Tag as string, valor);
			Util.SetValorDic(dicTextos, confElemento.id, texto ?? valor);
			return true;
		}

		/// <summary>
		/// Raised by a combo marked aceptar, which submits through the normal Aceptar button.
		/// </summary>
		private void btnAceptar_parameterizado() => btnAceptar.PerformClick();

		private void btnCancelar_Click(object sender, EventArgs e) {
			UtilForm.SetDialogResult(this, DialogResult.Cancel);
		}

		/// <summary>
		/// Combos are given OnLoad only once the form has loaded.
		/// </summary>
		private void FormFormulario_Load(object sender, EventArgs e) {
			// COMBOBOX
			foreach (Control c in tableLayoutPanel.Controls) {
				ComboboxAuto comb = c as ComboboxAuto;
				if(comb != null) {
					comb.OnLoad();
				}
			}
		}

		/// <summary>
		/// A button marked aceptar stores its text and submits the form at once.
		/// </summary>
		private void LinkBoton(object sender, EventArgs e) {
			Util.SetValorDic(dicValores, (sender as Button).Tag as string, (sender as Button).Text);
			if(dicControlConfElementos[sender as Control].aceptar) {
				btnAceptar_Click(null, null);
			}
		}

		private void LinkRadio(object sender, EventArgs e) {
			Util.SetValorDic(dicValores, (sender as RadioButton).Tag as string, (sender as RadioButton).Text);
			if(dicControlConfElementos[sender as Control].aceptar) {
				btnAceptar_Click(null, null);
			}
		}

		#endregion CONTROLES

		#region Get Val

		/// <summary>
		/// Values exist only for ids filled at construction, by a click or by Aceptar; the generic
		/// overloads convert the stored string and fall back to the default.
		/// </summary>
		public string GetValor(string id, string def = null) => Util.GetValorDic<string, string>(dicValores, id, def);
		public T GetValor<T>(string id) => Conv.Generic<T>(Util.GetValorDic<string, string>(dicValores, id, null), Conv.Default<T>());
		public T GetValor<T>(string id, T def) => Conv.Generic<T>(Util.GetValorDic<string, string>(dicValores, id, null), def);

		#endregion Get Val

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region CODIGO GENERADO
		private IContainer components;
		private System.Windows.Forms.Button btnAceptar;
		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.Panel panel;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
		private System.Windows.Forms.FlowLayoutPanel flpBotones;
		private System.Windows.Forms.Button btnCancelar;

		/// <summary>
		/// Creates the fixed parts: the info label, the field table and the Aceptar/Cancelar
		/// buttons inside a flow panel, which the parameterized overload then sizes and fills.
		/// </summary>
		private void InitializeComponent() {
			this.btnAceptar = new System.Windows.Forms.Button();
			this.lblInfo = new System.Windows.Forms.Label();
			this.panel = new System.Windows.Forms.Panel();
			this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
			this.btnCancelar = new System.Windows.Forms.Button();
			this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.panel.SuspendLayout();
			this.flpBotones.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnAceptar
			// 
			this.btnAceptar.BackColor = System.Drawing.Color.LightBlue;
			this.btnAceptar.FlatAppearance.BorderColor = System.Drawing.Color.Black;
			this.btnAceptar.FlatAppearance.BorderSize = 3;
			this.btnAceptar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnAceptar.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnAceptar.Location = new System.Drawing.Point(3, 3);
			this.btnAceptar.Name = "btnAceptar";
			this.btnAceptar.Size = new System.Drawing.Size(75, 30);
			this.btnAceptar.TabIndex = 0;
			this.btnAceptar.Text = "Aceptar";
			this.btnAceptar.UseVisualStyleBackColor = false;
			this.btnAceptar.Click += new System.EventHandler(this.btnAceptar_Click);
			// 
			// lblInfo
			// 
			this.lblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lblInfo.BackColor = System.Drawing.Color.Transparent;
			this.lblInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblInfo.ForeColor = System.Drawing.Color.MidnightBlue;
			this.lblInfo.Location = new System.Drawing.Point(3, 3);
			this.lblInfo.Name = "lblInfo";
			this.lblInfo.Padding = new System.Windows.Forms.Padding(20, 20, 20, 0);
			this.lblInfo.Size = new System.Drawing.Size(278, 69);
			this.lblInfo.TabIndex = 3;
			this.lblInfo.Text = "Texto Información";
			this.lblInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// panel
			// 
			this.panel.BackgroundImage = global::Utilidades.Properties.Resources.fondo1;
			this.panel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.panel.Controls.Add(this.flpBotones);
			this.panel.Controls.Add(this.tableLayoutPanel);
			this.panel.Controls.Add(this.lblInfo);
			this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel.Location = new System.Drawing.Point(0, 0);
			this.panel.Name = "panel";
			this.panel.Size = new System.Drawing.Size(284, 149);
			this.panel.TabIndex = 8;
			this.panel.Paint += new System.Windows.Forms.PaintEventHandler(this.panel_Paint);
			// 
			// flpBotones
			// 
			this.flpBotones.BackColor = System.Drawing.Color.Transparent;
			this.flpBotones.Controls.Add(this.btnAceptar);
			this.flpBotones.Controls.Add(this.btnCancelar);
			this.flpBotones.Location = new System.Drawing.Point(61, 104);
			this.flpBotones.Name = "flpBotones";
			this.flpBotones.Size = new System.Drawing.Size(162, 33);
			this.flpBotones.TabIndex = 8;
			// 
			// btnCancelar
			// 
			this.btnCancelar.BackColor = System.Drawing.Color.LightBlue;
			this.btnCancelar.FlatAppearance.BorderColor = System.Drawing.Color.Black;
			this.btnCancelar.FlatAppearance.BorderSize = 3;
			this.btnCancelar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnCancelar.Location = new System.Drawing.Point(84, 3);
			this.btnCancelar.Name = "btnCancelar";
			this.btnCancelar.Size = new System.Drawing.Size(75, 30);
			this.btnCancelar.TabIndex = 7;
			this.btnCancelar.Text = "Cancelar";
			this.btnCancelar.UseVisualStyleBackColor = false;
			this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
			// 
			// tableLayoutPanel
			// 
			this.tableLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tableLayoutPanel.AutoSize = true;
			this.tableLayoutPanel.BackColor = System.Drawing.Color.Transparent;
			this.tableLayoutPanel.ColumnCount = 2;
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.Location = new System.Drawing.Point(12, 75);
			this.tableLayoutPanel.Name = "tableLayoutPanel";
			this.tableLayoutPanel.RowCount = 1;
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.Size = new System.Drawing.Size(260, 24);
			this.tableLayoutPanel.TabIndex = 6;
			// 
			// FormFormulario
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.ActiveCaption;
			this.ClientSize = new System.Drawing.Size(284, 149);
			this.Controls.Add(this.panel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FormFormulario";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormFormulario_FormClosing);
			this.Load += new System.EventHandler(this.FormFormulario_Load);
			this.panel.ResumeLayout(false);
			this.panel.PerformLayout();
			this.flpBotones.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion CODIGO GENERADO
	}
}
