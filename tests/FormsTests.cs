/*
 * Drives the Windows Forms helpers in Utilidades.Forms: Botones enabling and disabling controls
 * with a faded image, centering children and giving them tooltips, the filtering ComboboxAuto, and
 * the FormFormulario dialog that collects typed values and remembers them for the next dialog with
 * the same title and text. Several checks read private static fields or call protected methods
 * through reflection. The dialogs are modal, so WinForms timers running on the UI thread fill
 * them, press their buttons and, after 10 s as a last resort, close them. Esperar pumps messages
 * while it polls for results that depend on work sent back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Utilidades.Forms;
using Xunit;

namespace Tests
{
    public class FormsTests
    {
        // Waits until the condition holds or 5 seconds pass, pumping the window messages:
        // ComboboxAuto's thread has the control's work done on the UI thread.
        static bool Esperar(Func<bool> condicion)
        {
            DateTime fin = DateTime.Now.AddSeconds(5);
            while (!condicion() && DateTime.Now < fin)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // The condition is checked once more after the loop, so a condition that becomes true
            // just at the deadline still counts as met.
            return condicion();
        }

        static IEnumerable<Control> Todos(Control padre)
        {
            // Recursion returns nested controls too, such as fields inside panels or group boxes,
            // each one followed by its own children.
            return padre.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Todos(c)));
        }

        static Control Campo(Form form, string id)
        {
            // Each field is found by its Tag string, which carries the element id, for example
            // "nombre". First throws if no control has that tag.
            return Todos(form).First(c => c.Tag as string == id);
        }

        static int Alfa(Button boton)
        {
            // The source image is opaque red, so an alpha of 255 means the original is shown, and
            // about half of that, 120–135, means the faded copy.
            return ((Bitmap)boton.BackgroundImage).GetPixel(1, 1).A;
        }

        [Fact]
        public void BotonDesactivadoMuestraLaImagenDifuminadaUnaVez()
        {
            Bitmap imagen = new Bitmap(4, 4);
            using (Graphics g = Graphics.FromImage(imagen))
            {
                g.Clear(Color.Red);
            }
            Button boton = new Button { BackgroundImage = imagen };
            ToolStripMenuItem menu = new ToolStripMenuItem();

            // Activar2 with false disables both the button and the menu item passed with it.
            Botones.Activar2(false, boton, menu, null);
            Assert.False(boton.Enabled);
            Assert.False(menu.Enabled);
            // Halved once, although Enabled = false runs Activar again through EnabledChanged.
            Assert.InRange(Alfa(boton), 120, 135);

            // Enabling the button again brings back the full alpha of the stored original.
            boton.Enabled = true;
            Assert.Equal(255, Alfa(boton));
            // Disabling a second time fades the stored original again instead of the image already
            // shown: the alpha is back in 120–135, not about 64, which a second halving would
            // give.
            boton.Enabled = false;
            Assert.InRange(Alfa(boton), 120, 135);

            // Disposing the button releases its stored image.
            var imagenes = (Dictionary<object, Image>)typeof(Botones).GetField("imagenesOriginales", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The stored original is keyed by the button object itself.
            Assert.True(imagenes.ContainsKey(boton));
            boton.Dispose();
            Assert.False(imagenes.ContainsKey(boton));
        }

        [Fact]
        public void ActivarConAccionDesactivaElControlMientrasCorre()
        {
            Button boton = new Button();
            bool activoDurante = true;
            // With no extra arguments, Activar runs the action on a new thread and returns that
            // thread. The lambda records Enabled while the action is running.
            Thread hilo = Botones.Activar(boton, () => activoDurante = boton.Enabled);
            // Enabled is checked only after the thread has ended, while messages keep being
            // pumped.
            Assert.True(Esperar(() => !hilo.IsAlive));
            // False here shows that the control was disabled before the action started.
            Assert.False(activoDurante);
            Assert.True(boton.Enabled);

            // Inline, an action that throws still enables the control again.
            Assert.Null(Botones.Activar(boton, () => throw new InvalidOperationException(), null, false));
            Assert.True(boton.Enabled);

            // A button without image keeps a single EnabledChanged handler however often it is toggled.
            for (int i = 0; i < 5; i++)
            {
                // Five toggles on the calling thread, each disabling and enabling again, give five
                // chances for a handler to be added.
                Botones.Activar(boton, () => { }, null, false);
            }
            // The handlers of EnabledChanged are not public, so the event key on Control and the
            // component's handler list are read through reflection.
            object evento = typeof(Control).GetField("EnabledChangedEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var eventos = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(boton);
            // However many toggles have run, exactly one subscriber remains.
            Assert.Single(eventos[evento].GetInvocationList());
        }

        [Fact]
        public void MidLayoutCentraLosHijosYTootTipLesDaSuTexto()
        {
            // The panel is 40 high and the child 24, so (40 − 24) / 2 = 8 is left above and below
            // it.
            Panel panel = new Panel { Height = 40 };
            Button hijo = new Button { Height = 24, Name = "btnPruebaTootTip", Tag = "Ayuda" };
            panel.Controls.Add(hijo);

            Botones.MidLayout(panel);
            Assert.Equal(8, hijo.Margin.Top);
            Assert.Equal(8, hijo.Margin.Bottom);

            Botones.TootTipContenedor(panel);
            // The tooltips are kept by control Name, and the text they show comes from the child's
            // Tag.
            var toolTips = (Dictionary<string, ToolTip>)typeof(Botones).GetField("toolTips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("Ayuda", toolTips["btnPruebaTootTip"].GetToolTip(hijo));
        }

        // Types as the user does: a key, the text, then the TextUpdate that only typing raises.
        static void Escribir(ComboboxAuto comb, string texto)
        {
            // OnKeyDown and OnTextUpdate are protected, so they are called through reflection.
            // Setting Text from code does not raise TextUpdate by itself.
            typeof(ComboboxAuto).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(comb, new object[] { new KeyEventArgs(Keys.A) });
            comb.Text = texto;
            typeof(ComboboxAuto).GetMethod("OnTextUpdate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(comb, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void ComboboxAutoFiltraAlEscribirYSeleccionaUnValor()
        {
            using (Form form = new Form())
            {
                ComboboxAuto comb = new ComboboxAuto();
                form.Controls.Add(comb);
                // Each row holds a path with '/' separators.
                comb.Inicializa(new List<string> { "Ventas/Enero", "Ventas/Febrero", "Compras/Enero", "Inventario/Marzo" }, false);
                form.Show();
                // OnLoad is called by hand after Show, once the control belongs to a visible form.
                comb.OnLoad();

                // A pass ends by opening the list; the next keystroke waits for it, as a user does.
                Escribir(comb, "ene");
                // Filtering puts a new list in listGerarquiaActual, so a list different from the
                // original shows that the pass has finished.
                Assert.True(Esperar(() => comb.DroppedDown && comb.listGerarquiaActual != comb.listGerarquiaOriginal));
                // Rows with a null Key are skipped. The remaining keys are the matches in their
                // original order, and "ene" matches "Enero" whatever the case.
                Assert.Equal(new[] { "Ventas/Enero", "Compras/Enero" }, comb.listGerarquiaActual.Where(r => r.Key != null).Select(r => r.Key));

                // A single match is selected over the whole list, and the combo is paused for 1 s.
                Escribir(comb, "febr");
                // The wait lasts until the match is selected and the combo is enabled again after
                // its pause.
                Assert.True(Esperar(() => "Ventas/Febrero".Equals(comb.SelectedValue) && comb.Enabled));
                // After a single match, the current list is the original list object itself.
                Assert.Same(comb.listGerarquiaOriginal, comb.listGerarquiaActual);

                // Choosing a row shows it without its indent and accepts.
                bool aceptado = false;
                // With aceptarAlSeleccionar set, choosing a value also raises aceptar.
                comb.aceptarAlSeleccionar = true;
                comb.aceptar += () => aceptado = true;
                comb.SelectedValue = "Compras/Enero";
                Assert.Equal("Compras/Enero", comb.SelectedValue);
                // SelectedValue keeps the full path "Compras/Enero", while Text shows only its
                // last part.
                Assert.Equal("Enero", comb.Text);
                Assert.True(aceptado);
            }
        }

        /// <summary>
        /// Builds one element of each kind. Each call makes new objects, so the two dialogs below
        /// do not share any. "sinValor" has no min or max, and "seccion" uses rows with '/'
        /// separators.
        /// </summary>
        static List<ConfiguracionElementos> Elementos()
        {
            return new List<ConfiguracionElementos> {
                new ConfiguracionElementos { id = "nombre", texto = "Nombre", tipoElemento = TipoElemento.textBox },
                new ConfiguracionElementos { id = "edad", texto = "Edad", tipoElemento = TipoElemento.numericUpDown, min = 1, max = 500 },
                new ConfiguracionElementos { id = "sinValor", texto = "Sin valor", tipoElemento = TipoElemento.numericUpDown },
                new ConfiguracionElementos { id = "mes", texto = "Mes", tipoElemento = TipoElemento.comboBox, list = new List<string> { "Enero", "Febrero" } },
                new ConfiguracionElementos { id = "seccion", texto = "Sección", tipoElemento = TipoElemento.comboBox, list = new List<string> { "Ventas/Enero", "Compras/Enero" } },
                new ConfiguracionElementos { id = "ficheros", texto = "Ficheros", tipoElemento = TipoElemento.file, valor = "/tmp/a.txt;/tmp/b.txt" },
                new ConfiguracionElementos { id = "modo", texto = "Modo", tipoElemento = TipoElemento.radioButton, list = new List<string> { "Rápido", "Lento" } },
                new ConfiguracionElementos { id = "accion", tipoElemento = TipoElemento.boton, list = new List<string> { "Uno", "Dos" } },
            };
        }

        [Fact]
        public void FormFormularioDevuelveLosValoresYLosRecuerda()
        {
            // A pathConf named with a GUID keeps this run's remembered values apart from others.
            // Clearing confFormulario drops any settings already loaded in memory.
            FormFormulario.pathConf = Path.Combine(Path.GetTempPath(), "formulario_" + Guid.NewGuid());
            FormFormulario.confFormulario = null;
            // The check box is in the first dialog only: its remembered "True" goes through Conv.Bool,
            // whose text rules are hidden strings.
            List<ConfiguracionElementos> elementos = Elementos();
            elementos.Add(new ConfiguracionElementos { id = "activo", texto = "Activo", tipoElemento = TipoElemento.checkBox });
            using (FormFormulario form = new FormFormulario(FormFormulario.Aspecto.Eje, 400, "Prueba", "Datos", elementos))
            {
                // After the combo's 250 ms start on its own thread, which fails once the dialog is gone.
                System.Windows.Forms.Timer rellenar = new System.Windows.Forms.Timer { Interval = 600 };
                // The timer is stopped first so that it fills the dialog only once.
                rellenar.Tick += (s, e) => {
                    rellenar.Stop();
                    Campo(form, "nombre").Text = "Ana";
                    ((ComboboxAuto)Campo(form, "mes")).SelectedValue = "Febrero";
                    ((ComboboxAuto)Campo(form, "seccion")).SelectedValue = "Compras/Enero";
                    ((NumericUpDown)Campo(form, "edad")).Value = 200;
                    ((CheckBox)Campo(form, "activo")).Checked = true;
                    // Clicking the radio button selects "Lento" in the "modo" group.
                    Todos(form).OfType<RadioButton>().First(r => r.Text == "Lento").PerformClick();
                    // "accion" is a group of buttons, and clicking "Dos" makes that its value.
                    Todos(form).OfType<Button>().First(b => b.Text == "Dos").PerformClick();
                    // Aceptar closes the dialog with OK, which lets ShowDialog below return.
                    Todos(form).OfType<Button>().First(b => b.Text == "Aceptar").PerformClick();
                };
                // Never leaves the dialog waiting.
                System.Windows.Forms.Timer cerrar = new System.Windows.Forms.Timer { Interval = 10000 };
                cerrar.Tick += (s, e) => form.Close();
                rellenar.Start();
                cerrar.Start();
                DialogResult resultado = form.ShowDialog();
                // The guard timer is stopped so it cannot fire while a later dialog is open.
                cerrar.Stop();

                Assert.Equal(DialogResult.OK, resultado);
                Assert.Equal("Ana", form.GetValor("nombre"));
                // Numbers come back as text: Conv's number rules rest on hidden strings.
                Assert.Equal("200", form.GetValor<string>("edad"));
                // A numericUpDown with no min or max still gives "0".
                Assert.Equal("0", form.GetValor("sinValor"));
                Assert.Equal("Febrero", form.GetValor("mes"));
                // The companion key "mes_INDEX" holds the zero-based row of the choice: "Febrero"
                // is row 1.
                Assert.Equal("1", form.GetValor("mes_INDEX"));
                // For "seccion" the value is the shown text "Enero", not the full path
                // "Compras/Enero" that was selected.
                Assert.Equal("Enero", form.GetValor("seccion"));
                Assert.Equal("True", form.GetValor("activo"));
                // A file field gives its paths joined with ';'.
                Assert.Equal("/tmp/a.txt;/tmp/b.txt", form.GetValor("ficheros"));
                Assert.Equal("Lento", form.GetValor("modo"));
                Assert.Equal("Dos", form.GetValor("accion"));
            }

            // The next dialog with the same title and text reads them back from the file.
            FormFormulario.confFormulario = null;
            // The layout here is Centro rather than Eje, yet the values come back, since the title
            // and text are the same.
            using (FormFormulario form = new FormFormulario(FormFormulario.Aspecto.Centro, 400, "Prueba", "Datos", Elementos()))
            {
                Assert.Equal("Ana", Campo(form, "nombre").Text);
                Assert.True(Todos(form).OfType<RadioButton>().First(r => r.Text == "Lento").Checked);
                // A remembered file field shows the number of files instead of their paths.
                Assert.Equal("<2> archivo(s)", Campo(form, "ficheros").Text);
                // Once loaded, the combos show the remembered rows, and accepted as they are they give the same values.
                object mes = null, seccion = null;
                System.Windows.Forms.Timer aceptar = new System.Windows.Forms.Timer { Interval = 600 };
                aceptar.Tick += (s, e) => {
                    aceptar.Stop();
                    mes = ((ComboboxAuto)Campo(form, "mes")).SelectedValue;
                    seccion = ((ComboboxAuto)Campo(form, "seccion")).SelectedValue;
                    Todos(form).OfType<Button>().First(b => b.Text == "Aceptar").PerformClick();
                };
                System.Windows.Forms.Timer cerrar = new System.Windows.Forms.Timer { Interval = 10000 };
                cerrar.Tick += (s, e) => form.Close();
                aceptar.Start();
                cerrar.Start();
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                cerrar.Stop();
                Assert.Equal("Febrero", mes);
                Assert.Equal("Compras/Enero", seccion);
                // The combos have their remembered rows in SelectedValue, and accepting them as
                // they are gives the same values as before.
                Assert.Equal("Enero", form.GetValor("seccion"));
            }
            // Deletes the settings file the dialogs wrote, named as pathConf plus the
            // user-settings extension.
            File.Delete(FormFormulario.pathConf + Utilidades.Propiedades.ExtAppConfigUsuarioNoTransferible);
        }

        [Fact]
        public void FormFormularioNoAceptaUnCampoObligatorioVacio()
        {
            // A required text box left empty.
            NoAcepta(new ConfiguracionElementos { id = "nombre", texto = "Nombre", tipoElemento = TipoElemento.textBox, obligatorio = true });
            // Nor a required radio group or button with none chosen.
            NoAcepta(new ConfiguracionElementos { id = "nombre", texto = "Modo", tipoElemento = TipoElemento.radioButton, list = new List<string> { "Rápido", "Lento" }, obligatorio = true });
            NoAcepta(new ConfiguracionElementos { id = "nombre", tipoElemento = TipoElemento.boton, list = new List<string> { "Uno", "Dos" }, obligatorio = true });
        }

        /// <summary>
        /// Opens a one-field dialog, presses Aceptar while the field is empty, records the warning
        /// box's title and whether the dialog stayed open, and then cancels.
        /// </summary>
        static void NoAcepta(ConfiguracionElementos elemento)
        {
            // A fresh pathConf lets the check at the end, that no settings file was written, look
            // at this dialog alone.
            FormFormulario.pathConf = Path.Combine(Path.GetTempPath(), "formulario_" + Guid.NewGuid());
            var elementos = new List<ConfiguracionElementos> { elemento };
            using (FormFormulario form = new FormFormulario(FormFormulario.Aspecto.Eje, 400, "Obligatorio", null, elementos))
            {
                string tituloMensaje = null;
                bool abiertoTrasAceptar = false;
                System.Windows.Forms.Timer cerrarMensaje = new System.Windows.Forms.Timer { Interval = 400 };
                cerrarMensaje.Tick += (s, e) => {
                    cerrarMensaje.Stop();
                    // The warning box is the only open form other than the dialog.
                    Form mensaje = Application.OpenForms.Cast<Form>().First(f => f != form);
                    tituloMensaje = mensaje.Text;
                    mensaje.Close();
                };
                System.Windows.Forms.Timer pulsar = new System.Windows.Forms.Timer { Interval = 600 };
                pulsar.Tick += (s, e) => {
                    pulsar.Stop();
                    cerrarMensaje.Start();
                    // Waits in the message box until cerrarMensaje closes it.
                    Todos(form).OfType<Button>().First(b => b.Text == "Aceptar").PerformClick();
                    // PerformClick returns only after the warning box is closed, so this reads the
                    // dialog's state after Aceptar was refused: still visible, with no result set.
                    abiertoTrasAceptar = form.Visible && form.DialogResult == DialogResult.None;
                    Todos(form).OfType<Button>().First(b => b.Text == "Cancelar").PerformClick();
                };
                // Never leaves a window waiting.
                System.Windows.Forms.Timer cerrar = new System.Windows.Forms.Timer { Interval = 10000 };
                // Closes every open form, the warning box included.
                cerrar.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
                pulsar.Start();
                cerrar.Start();
                DialogResult resultado = form.ShowDialog();
                cerrar.Stop();

                Assert.Equal(DialogResult.Cancel, resultado);
                Assert.True(abiertoTrasAceptar);
                // The warning box uses the dialog's own title, "Obligatorio".
                Assert.Equal("Obligatorio", tituloMensaje);
                Assert.Null(form.GetValor("nombre"));
                // A cancelled dialog gives no value and writes no settings file.
                Assert.False(File.Exists(FormFormulario.pathConf + Utilidades.Propiedades.ExtAppConfigUsuarioNoTransferible));
            }
        }
    }
}
