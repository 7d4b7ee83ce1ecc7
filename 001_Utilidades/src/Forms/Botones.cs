/*
 * Enables and disables buttons and menu items, and swaps a button's background image for a
 * half-transparent copy while it is disabled. The first time a control is handled, its background
 * image is cloned into a static dictionary and an EnabledChanged handler is hooked, so later
 * direct changes to Enabled also refresh the image. The Activar2 overloads pick the right overload
 * by type. Activar(object, Action, ...) disables the control, runs the action on a new thread or
 * inline, and then enables it again. The remaining helpers centre child controls vertically,
 * attach tooltips (one ToolTip per control name), and hook click handlers that move focus to the
 * parent or show the Tag text as a message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace Utilidades.Forms {
    public class Botones {
        /// <summary>
        /// Holds the cloned original background image for each control instance; the entry and its
        /// clone are released when the control is disposed.
        /// </summary>
        static Dictionary<object, Image> imagenesOriginales = new Dictionary<object, Image>();

        /// <summary>
        /// A null array is ignored; each element goes through the single-item overload, so null
        /// elements are skipped there.
        /// </summary>
        public static void Activar2(bool activar, params object[] botones) {
            if (botones != null) {
                foreach (object boton in botones) {
                    Activar2(boton, activar);
                }
            }
        }

        /// <summary>
        /// Menu items go to the menu overload; anything else is cast with as, so a non-Control
        /// arrives as null and returns at once; any exception is swallowed.
        /// </summary>
        public static void Activar2(object boton, bool activar) {
            try {
                if (boton == null) {
                    return;
                }
                if (boton is ToolStripMenuItem) {
                    Activar((ToolStripMenuItem)boton, activar);
                } else {
                    Activar(boton as Control, activar);
                }
            } catch {
            }
        }

        /// <summary>
        /// Menu items only have Enabled toggled, with no image handling; the value is written only
        /// when it differs.
        /// </summary>
        public static void Activar(ToolStripMenuItem boton, bool activar) {
            try {
                if (boton == null) {
                    return;
                }
                if (boton.Enabled != activar) {
                    boton.Enabled = activar;
                }
            } catch {
            }
        }

        /// <summary>
        /// A null activar means the current Enabled state is applied again. Image work happens
        /// first and Enabled is written last, even if the image step failed and was logged.
        /// </summary>
        public static void Activar(Control boton, bool? activar = null) {
            try {
                if (boton == null) {
                    return;
                }
                // The whole call is re-run on the UI thread, so the dictionary and the image are
                // only touched there.
                if (boton.InvokeRequired) {
                    boton.Invoke(new MethodInvoker(delegate {
                        Activar(boton, activar);
                    }));
                    return;
                }
                Image imagenOrigen;
                // The image is cloned on first sight, so the stored original stays independent of
                // whatever image the button shows later, which may be disposed.
                if (!imagenesOriginales.TryGetValue(boton, out imagenOrigen)) {
                    imagenOrigen = boton.BackgroundImage;
                    if (imagenOrigen != null) {
                        Bitmap imagenClonada = new Bitmap(imagenOrigen);
                        Util.SetValorDic(imagenesOriginales, boton, imagenClonada);
                        imagenOrigen = imagenClonada;
                        boton.Disposed += (s, e) => {
                            Util.DelValorDic(imagenesOriginales, s);
                            imagenClonada.Dispose();
                        };
                    }
                    // With this hook, any later Enabled assignment made elsewhere routes back
                    // through Activar. A control without image is never stored, so removing first
                    // keeps a single subscription.
                    boton.EnabledChanged -= BotonEnabledChanged;
                    boton.EnabledChanged += BotonEnabledChanged;
                }
                if (activar == null) {
                    activar = boton.Enabled;
                }
                if (imagenOrigen != null) {
                    if (activar.Value) {
                        // Enabling compares references: the button is given a fresh copy rather
                        // than the stored clone, and the image it replaces is disposed unless it
                        // is the stored one.
                        if (boton.BackgroundImage != imagenOrigen) {
                            Image imagenGarbage = boton.BackgroundImage;
                            boton.BackgroundImage = null;
                            boton.BackgroundImage = new Bitmap(imagenOrigen);
                            if (imagenGarbage != null && imagenGarbage != imagenOrigen) {
                                try {
                                    imagenGarbage.Dispose();
                                } catch {
                                }
                            }
                        }
                    } else {
                        // The button never shows the stored clone itself, so the faded copy is
                        // marked with it in Tag, and only an image not yet faded is replaced.
                        if (boton.BackgroundImage != null && boton.BackgroundImage.Tag != imagenOrigen) {
                            // The copy has the same size and resolution as the original, so it is
                            // drawn at 1:1.
                            Bitmap imgDesaturada = new Bitmap(imagenOrigen.Width, imagenOrigen.Height);
                            imgDesaturada.Tag = imagenOrigen;
                            // Under Mono, libgdiplus gives bitmaps made in memory 0 dpi, which
                            // SetResolution refuses; both copies then have it already.
                            if (imagenOrigen.HorizontalResolution > 0 && imagenOrigen.VerticalResolution > 0) {
                                imgDesaturada.SetResolution(imagenOrigen.HorizontalResolution, imagenOrigen.VerticalResolution);
                            }
                            using (Graphics g = Graphics.FromImage(imgDesaturada)) {
                                var atributes = new ImageAttributes();
                                ColorMatrix matrix = new ColorMatrix();
                                // A new ColorMatrix is the identity; Matrix33 scales alpha, so
                                // colours are kept and each pixel's alpha is halved, e.g. 255
                                // becomes about 128.
                                matrix.Matrix33 = 0.5f;
                                atributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                                g.DrawImage(imagenOrigen, new Rectangle(0, 0, imagenOrigen.Width, imagenOrigen.Height), 0, 0, imagenOrigen.Width, imagenOrigen.Height, GraphicsUnit.Pixel, atributes);
                            }
                            boton.BackgroundImage = null;
                            boton.BackgroundImage = imgDesaturada;
                        }
                    }
                }
            } catch (Exception e) {
                Log.Error(e);
            }
            try {
                // The compare before writing matters: setting Enabled fires EnabledChanged, which
                // calls Activar again with the same value, and that nested call finds nothing to
                // write, which ends the recursion.
                if (boton.InvokeRequired) {
                    boton.Invoke(new MethodInvoker(delegate {
                        if (boton.Enabled != activar.Value) {
                            boton.Enabled = activar.Value;
                        }
                    }));
                } else {
                    if (boton.Enabled != activar.Value) {
                        boton.Enabled = activar.Value;
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Keeps the image in step when Enabled is changed directly.
        /// </summary>
        private static void BotonEnabledChanged(object sender, EventArgs e) {
            Activar(sender as Control, (sender as Control)?.Enabled);
        }

        /// <summary>
        /// Returns the started thread, or null when the work ran inline, an argument was null, or
        /// setup failed. The control is enabled again in finally, on the thread or inline.
        /// </summary>
        public static Thread Activar(object boton, Action funcion, string origen = null, bool enHilo = true) {
            Thread thread = null;
            try {
                if (boton == null || funcion == null) {
                    return null;
                }
                Activar2(boton, false);
                if (enHilo) {
                    thread = new Thread(delegate (object btn) {
                        // Log.AsignaLugar gets origen on the worker thread before the action, and
                        // null only after the action succeeds.
                        Log.AsignaLugar(origen);
                        try {
                            funcion.Invoke();
                            Log.AsignaLugar(null);
                        } catch (Exception e) {
                            Log.Error(e);
                        } finally {
                            try {
                                // This runs on the worker thread; for controls, Activar marshals
                                // itself onto the UI thread.
                                Activar2(btn, true);
                            } catch {
                            }
                        }
                    });
                    thread.Start(boton);
                } else {
                    try {
                        funcion.Invoke();
                    } finally {
                        Activar2(boton, true);
                    }
                }
            } catch (Exception e) {
                Log.Error(e);
            }
            return thread;
        }

        /// <summary>
        /// Top and bottom padding are cleared so each child's margins alone centre it; e.g. a
        /// parent of height 40 and a child of height 24 give margins of 8 top and bottom.
        /// </summary>
        public static void MidLayout(params Control[] controls) {
            foreach (Control control in controls) {
                control.Padding = new Padding(control.Padding.Left, 0, control.Padding.Right, 0);
                foreach (Control item in control.Controls) {
                    int h = (control.Height - item.Height) / 2;
                    item.Margin = new Padding(item.Margin.Left, h, item.Margin.Right, h);
                }
            }
        }

        public static void TootTipContenedor(params Control[] controls) {
            foreach (Control control in controls) {
                foreach (Control item in control.Controls) {
                    TootTip(item);
                }
            }
        }

        public static void TootTip(params Control[] controls) {
            foreach (Control control in controls) {
                // The text comes from Conv.Empty of Tag and Text; no tooltip is registered when
                // Test.IsEmpty reports it empty.
                string tooltip = Conv.Empty(control.Tag, control.Text);
                if (!Test.IsEmpty(tooltip)) {
                    ToolTipBoton(control, tooltip);
                }

                if (control is Button) {
                    (control as Button).FlatAppearance.BorderColor = Color.FromArgb(0, 255, 255, 255);
                    Activar(control as Button, control.Enabled);
                    // Removing before adding keeps a single subscription when this runs more than
                    // once on the same control.
                    control.Click -= QuitarFoco;
                    control.Click += QuitarFoco;
                }
            }
        }

        /// <summary>
        /// ToolTip objects keyed by control Name; controls with the same Name share one ToolTip.
        /// </summary>
        static Dictionary<string, ToolTip> toolTips = new Dictionary<string, ToolTip>();

        public static void TootTipImg(Control img, string texto, bool eventoClick = true) {
            // MostrarMensaje later reads this Tag as the message text.
            img.Tag = texto;
            ToolTipBoton(img, texto);
            if (img is Button) {
                (img as Button).FlatAppearance.BorderColor = Color.FromArgb(0, 255, 255, 255);
                Activar(img as Button);
                img.Click -= QuitarFoco;
                img.Click += QuitarFoco;
            }
            if (eventoClick) {
                img.Click -= MostrarMensaje;
                img.Click += MostrarMensaje;
            }
        }

        static void ToolTipBoton(Control control, string tooltip) {
            // Reuses an existing ToolTip for this Name, or creates and stores a new one.
            ToolTip toolTip = Util.GetValorDic(Botones.toolTips, control.Name);
            if (toolTip == null) {
                toolTip = new ToolTip();
                Util.SetValorDic(Botones.toolTips, control.Name, toolTip);
            }
            toolTip.SetToolTip(control, tooltip);
        }

        /// <summary>
        /// Moves focus to the parent after a click, so the button does not keep focus.
        /// </summary>
        private static void QuitarFoco(object sender, EventArgs e) {
            (sender as Button).Parent.Focus();
        }

        private static void MostrarMensaje(object sender, EventArgs e) {
            var control = sender as Control;
            PeticionUsuario.Mensaje(control, control?.Tag as string);
        }
    }
}
