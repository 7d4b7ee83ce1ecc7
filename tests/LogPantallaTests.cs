/*
 * Checks LogPantalla writing into a RichTextBox on a shown form through its static rTextBox and
 * form fields: a line with a timestamp, an error line in red, a result line in blue, and an
 * exception whose message follows on its own line. All of these share one font, and nothing
 * reaches the box once the form is closed. The static form is reset in finally so that later code
 * never sees this closed window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Utilidades;
using Xunit;

namespace Tests
{
    public class LogPantallaTests
    {
        [Fact]
        public void MuestraLosMensajesEnSuVentana()
        {
            using (var form = new Form())
            using (var caja = new RichTextBox { Dock = DockStyle.Fill })
            {
                form.Controls.Add(caja);
                form.Show();
                LogPantalla.rTextBox = caja;
                LogPantalla.form = form;
                try
                {
                    // With true the line starts with a date and time of the form 00/00/0000
                    // 00:00:00, followed by " - ".
                    LogPantalla.Mostrar("con fecha", true);
                    LogPantalla.MostrarError("en rojo");
                    LogPantalla.MostrarResultado("en azul");
                    LogPantalla.Mostrar("excepción", new Exception("el detalle"));
                    // DoEvents lets any writes sent to the UI thread arrive before the text is
                    // read.
                    Application.DoEvents();
                    // Empty entries are dropped, so blank lines cannot shift the line indexes
                    // below.
                    string[] lineas = caja.Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d - con fecha$", lineas[0]);
                    // The exception's message comes on its own line after the given text.
                    Assert.Equal(new[] { "en rojo", "en azul", "excepción", "el detalle" }, new[] { lineas[1], lineas[2], lineas[3], lineas[4] });
                    caja.Select(caja.Text.IndexOf("en rojo"), 7);
                    Assert.Equal(Color.Red.ToArgb(), caja.SelectionColor.ToArgb());
                    caja.Select(caja.Text.IndexOf("en azul"), 7);
                    Assert.Equal(Color.Blue.ToArgb(), caja.SelectionColor.ToArgb());
                    // Every message is shown in the one same font, not a new one each time.
                    Font fuenteAzul = caja.SelectionFont;
                    caja.Select(caja.Text.IndexOf("en rojo"), 7);
                    // The red and blue runs return the very same Font object.
                    Assert.Same(fuenteAzul, caja.SelectionFont);

                    // Once the window is closed, messages only go to Log.
                    form.Close();
                    LogPantalla.Mostrar("sin ventana");
                    // The box still exists after the form closes, but the message does not reach
                    // it.
                    Assert.DoesNotContain("sin ventana", caja.Text);
                }
                finally
                {
                    LogPantalla.form = null;
                }
            }
        }
    }
}
