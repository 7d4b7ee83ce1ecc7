/*
 * Every message goes first to Log, as an error when an exception is given or the colour is red and
 * as debug otherwise, and then, if form is set and still open, into the rich text box in Consolas
 * 12 with an optional timestamp and colour. All overloads funnel into the four-argument Mostrar.
 * The box must be assigned through rTextBox before form is set, because the box is used as soon as
 * form is non-null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Utilidades
{
	public class LogPantalla
	{
		/// <summary>
		/// Write-only: the box can be assigned here but not read back through this property.
		/// </summary>
		public static RichTextBox rTextBox
		{
			set
			{
				_rTextBox = value;
			}
		}
		private static RichTextBox _rTextBox = null;
		/// <summary>
		/// One font, made for the first message shown, serves every message, so none is created
		/// per message and left undisposed.
		/// </summary>
		private static Font fuente = null;

		public static Form form = null;
		public static bool añadirFechaPorDefecto = false;

		public static void Mostrar(string texto, bool? añadirFecha = null)
		{
			Mostrar(texto, añadirFecha, Color.Empty, null);
		}

		public static void Mostrar(string texto, Color color)
		{
			Mostrar(texto, null, color, null);
		}

		public static void MostrarAccion(string texto)
		{
			Mostrar(texto, null, Color.Green, null);
		}

		public static void MostrarDetalle(string texto)
		{
			Mostrar(texto, null, Color.Violet, null);
		}

		public static void MostrarResultado(string texto)
		{
			Mostrar(texto, null, Color.Blue, null);
		}

		public static void MostrarError(string texto)
		{
			Mostrar(texto, null, Color.Red, null);
		}

		public static void Mostrar(string texto, Exception ex)
		{
			Mostrar(texto, null, Color.Red, ex);
		}

		public static void Mostrar(Exception ex)
		{
			Mostrar(string.Empty, null, Color.Red, ex);
		}

		public static void Mostrar(string texto, bool? añadirFecha, Color color, Exception ex = null)
		{
			if(ex!=null)
			{
				Log.Error(texto, ex);
			}
			else if(color == Color.Red)
			{
				Log.Error(texto, false);
			}
			else
			{
				Log.Debug(texto);
			}

			if (form == null || form.IsDisposed)
				return;
			if (_rTextBox.IsDisposed)
				return;
			_rTextBox.SelectionFont = fuente ?? (fuente = new Font("Consolas", 12, FontStyle.Regular));


			// An explicit añadirFecha always wins; añadirFechaPorDefecto decides only when the
			// argument is null.
			if ((añadirFecha != null && añadirFecha.Value) || (añadirFecha == null && añadirFechaPorDefecto))
			{
				_rTextBox.AppendText(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " - ");
			}
			if(color != Color.Empty)
			{
				// Moving the caret to the end with an empty selection makes SelectionColor apply
				// to the text appended next, not to text already shown.
				_rTextBox.SelectionStart = _rTextBox.TextLength;
				_rTextBox.SelectionLength = 0;
				_rTextBox.SelectionColor = color;
			}
			if (!string.IsNullOrEmpty(texto))
				_rTextBox.AppendText(texto + System.Environment.NewLine);
			if (ex != null)
				_rTextBox.AppendText(ex.Message + System.Environment.NewLine);
			// Restoring the default colour keeps later uncoloured messages from inheriting this
			// tint.
			if (color != Color.Empty)
				_rTextBox.SelectionColor = _rTextBox.ForeColor;
			_rTextBox.SelectionStart = _rTextBox.Text.Length;
			_rTextBox.ScrollToCaret();
		}
	}
}
