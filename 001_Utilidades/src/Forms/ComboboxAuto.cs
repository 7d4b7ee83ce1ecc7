/*
 * Provides a ComboBox that filters a hierarchical list as the user types. Inicializa turns the raw
 * strings into key/value rows with Conv.ListToGerarquiaDic and binds them. OnLoad starts
 * VigilarTexto, a background loop that checks three deadlines every 100 ms: fechaEvento (set 0.5 s
 * after each keystroke) starts a refilter, fechaEnabled re-enables the control after a single
 * match was auto-selected, and fechaDroppedDown opens the list. setSelectedValue carries a pending
 * selection across rebinds, and Enter on a selected item, or picking a marked row, raises aceptar.
 */
using Sys;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Utilidades.Forms {
    public sealed class ComboboxAuto : ComboBox {
        /// <summary>
        /// Raw strings that every filter pass searches.
        /// </summary>
        public List<string> listOriginal;
        /// <summary>
        /// Inicializa sets both lists to the same object, so reference equality with the original
        /// means no filter is applied.
        /// </summary>
        public List<KeyValuePair<string, string>> listGerarquiaOriginal;
        public List<KeyValuePair<string, string>> listGerarquiaActual;
        /// <summary>
        /// Tab-joined items of the current filter; an unchanged token skips rebinding, and null
        /// means the full list is shown.
        /// </summary>
        public string tokenGerarquia;
        /// <summary>
        /// A value waiting to be selected after the next rebind; it is cleared once SelectedValue
        /// accepts it.
        /// </summary>
        public string setSelectedValue;
        /// <summary>
        /// Polling thread, started only once by OnLoad.
        /// </summary>
        Thread hiloVigilarTexto;
        public bool aceptarAlSeleccionar;
        private bool autoAbrir;
        private bool enterActivo;

        public event DelegadoAceptar aceptar;

        public delegate void DelegadoAceptar();

        /// <summary>
        /// These deadlines are compared with DateTime.Now by the loop; MaxValue means nothing is
        /// pending.
        /// </summary>
        public DateTime fechaDroppedDown = DateTime.MaxValue;
        DateTime fechaEnabled = DateTime.MaxValue;
        DateTime fechaEvento = DateTime.MaxValue;
        /// <summary>
        /// Never set in this class, so WaitOne(ms) acts as a timed pause.
        /// </summary>
        System.Threading.ManualResetEvent ventana = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Set to false while rebinding, so the resulting empty Text does not trigger the reset in
        /// OnTextChanged.
        /// </summary>
        bool eventoTextChanged = true;

        public static string separadorLista = RAT.Abrir.separadorLista;
        public ComboboxAuto() {
            FormattingEnabled = true;
        }

        /// <summary>
        /// Must run before OnLoad, which reads listOriginal.Count.
        /// </summary>
        public void Inicializa(List<string> list, bool abrir) {
            listOriginal = list;
            ValueMember = RA.Key;
            DisplayMember = RA.Value;
            listGerarquiaActual = listGerarquiaOriginal = Conv.ListToGerarquiaDic(separadorLista, RAT.Abrir.separadorAuto, listOriginal, RAT.Abrir.rowIgnore);
            AsignarLista(true);
            AsignarTexto(string.Empty);
            autoAbrir = abrir;
        }

        public void OnLoad() {
            // Before the form loaded the control had no binding context, so a pending value is
            // applied now.
            if (setSelectedValue != null) {
                SelectedValue = setSelectedValue;
                if (SelectedValue != null) {
                    setSelectedValue = null;
                }
            }
            if (hiloVigilarTexto == null) {
                hiloVigilarTexto = new Thread(VigilarTexto);
                hiloVigilarTexto.Start();
            }

            // With autoAbrir and items present, the loop opens the list about 1 s from now; only
            // the other path sets enterActivo, which lets OnEnter open the list.
            if (autoAbrir && listOriginal.Count > 0) {
                fechaDroppedDown = DateTime.Now.AddSeconds(1);
            } else {
                new System.Threading.Thread(ActivarEnter).Start();
            }
        }

        /// <summary>
        /// Any key closes an open list; Enter raises aceptar only when an item is selected.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            if (DroppedDown) {
                DroppedDown = false;
            }
            if (e.KeyCode == Keys.Return) {
                if (SelectedItem != null) {
                    if (aceptar != null) {
                        aceptar();
                    }
                }
            }
        }

        protected override void OnClick(EventArgs e) {
            // Opens only when Cache.DateTruePeriodico returns true for the cache name shared with
            // OnEnter.
            if (Cache.DateTruePeriodico(0.0166666666666667, RAT.Abrir.NombreCache)) {
                AbrirDiferido();
            }
        }

        protected override void OnEnter(EventArgs e) {
            if (enterActivo) {
                // The gate works in the opposite sense here: a true result skips opening.
                if (Cache.DateTruePeriodico(0.0166666666666667, RAT.Abrir.NombreCache)) {
                    return;
                }

                AbrirDiferido();
            }
        }

        private void AbrirDiferido() {
            new System.Threading.Thread(AbrirLista).Start();
        }

        /// <summary>
        /// With a pending value, the control tries to apply it; if the control rejects it
        /// (SelectedValue becomes null), the pending value is dropped and the previous selection
        /// restored. Otherwise, picking a row whose value starts with RAT.Abrir.rowIgnore rebinds
        /// with that key pending and may raise aceptar.
        /// </summary>
        protected override void OnSelectedValueChanged(EventArgs e) {
            if (SelectedItem != null) {
                if (((KeyValuePair<string, string>)SelectedItem).Key != null) {
                    if (setSelectedValue != null) {
                        if (SelectedValue != null && SelectedValue.ToString() != setSelectedValue) {
                            var tmp = SelectedValue;
                            SelectedValue = setSelectedValue;
                            if (SelectedValue == null) {
                                setSelectedValue = null;
                                SelectedValue = tmp;
                            }
                        } else {
                            setSelectedValue = null;
                        }
                    } else {
                        KeyValuePair<string, string> selec = (KeyValuePair<string, string>)SelectedItem;
                        if (selec.Key != null && selec.Value.StartsWith(RAT.Abrir.rowIgnore)) {
                            eventoTextChanged = false;
                            setSelectedValue = selec.Key;

                            DataSource = null;
                            // Clearing DataSource resets DisplayMember, so it is set again before
                            // rebinding.
                            DisplayMember = RA.Value;
                            AsignarLista(false);
                            eventoTextChanged = true;
                            if (aceptarAlSeleccionar && aceptar != null) {
                                aceptar();
                            }
                        }
                    }
                }
            }
        }

        protected override void OnTextUpdate(EventArgs e) {
            // Only user typing reaches here; each keystroke pushes the refilter 0.5 s later, so a
            // fast burst causes a single pass.
            this.fechaEvento = DateTime.Now.AddSeconds(0.5);
        }

        protected override void OnTextChanged(EventArgs e) {
            try {
                // Clearing the text while filtered restores and rebinds the full list.
                if (eventoTextChanged && Text == string.Empty) {
                    if (tokenGerarquia != null) {
                        listGerarquiaActual = listGerarquiaOriginal;
                        AsignarLista();
                    }
                }
            } catch (Exception ex) {
                Log.Error(ex);
            }
        }

        private void VigilarTexto() {
            try {
                do {
                    // The pass runs on the UI thread; this thread only keeps the time.
                    this.Invoke(new MethodInvoker(delegate {
                        if (fechaEvento <= DateTime.Now) {
                            fechaEvento = DateTime.MaxValue;
                            var text = Text.Trim().ToLower();

                            List<string> items = new List<string>();
                            if (text != string.Empty) {
                                string inicioNivel = separadorLista + text;
                                // l1 holds items that start with the text, or contain the separator
                                // followed by the text (a level starting with it); l2 holds items
                                // containing the text elsewhere. For "ven", "Ventas" goes to l1 and
                                // "Inventario" to l2.
                                var l1 = listOriginal.Where(m => Test.Comparar(m, text, Test.TipoComparacion.EmpiezaPor, StringComparison.OrdinalIgnoreCase) || Test.Comparar(m, inicioNivel, Test.TipoComparacion.Contiene, StringComparison.OrdinalIgnoreCase)).ToArray();
                                var l2 = listOriginal.Where(m => Test.Comparar(m, text, Test.TipoComparacion.Contiene, StringComparison.OrdinalIgnoreCase) && !l1.Contains(m)).ToArray();
                                int nL1 = l1.Length;
                                int nL2 = l2.Length;
                                items.AddRange(l1);
                                if (nL1 > 0 && nL2 > 0) {
                                    // RA.Separador is inserted between the groups only when both are
                                    // non-empty.
                                    items.Add(RA.Separador);
                                }

                                items.AddRange(l2);
                                // More than one l1 match, or one l1 match plus any l2, opens the
                                // filtered list. Exactly one match in total selects it over the full
                                // list and disables the control for 1 s. Only l2 matches open the
                                // filtered list. No match shows and opens the full list.
                                if (nL1 > 1 || (nL1 == 1 && nL2 > 0)) {
                                    fechaDroppedDown = DateTime.Now.AddSeconds(0);
                                } else if (nL1 + nL2 == 1) {
                                    fechaDroppedDown = DateTime.MaxValue;

                                    items = listOriginal;
                                    setSelectedValue = l1.FirstOrDefault() ?? l2.FirstOrDefault();
                                    Enabled = false;
                                    fechaEnabled = DateTime.Now.AddSeconds(1);
                                } else if (nL2 > 0) {
                                    fechaDroppedDown = DateTime.Now.AddSeconds(0);
                                } else {
                                    items = listOriginal;
                                    fechaDroppedDown = DateTime.Now.AddSeconds(0);
                                }
                            } else {
                                fechaDroppedDown = DateTime.Now.AddSeconds(0);
                                items = listOriginal;
                            }

                            // Compares references: the full list is rebound only if a filtered one is
                            // bound; otherwise any pending value is applied directly.
                            if (items == listOriginal) {
                                this.tokenGerarquia = null;
                                if (listGerarquiaActual != listGerarquiaOriginal) {
                                    listGerarquiaActual = listGerarquiaOriginal;
                                    AsignarLista();
                                } else {
                                    // Reasignar texto si está listed directamente					
                                    if (setSelectedValue != null) {
                                        SelectedValue = setSelectedValue;
                                        setSelectedValue = null;
                                    }
                                }
                            } else {
                                // Rebinds only when the filtered set changed, which keeps the
                                // selection and caret through repeated passes that give the same
                                // result.
                                string tokenGerarquia = string.Join(Str.Tab, items);
                                if (this.tokenGerarquia != tokenGerarquia) {
                                    this.tokenGerarquia = tokenGerarquia;
                                    listGerarquiaActual = Conv.ListToGerarquiaDic(separadorLista, RAT.Abrir.separadorAuto, items, RAT.Abrir.rowIgnore);
                                    AsignarLista();
                                }
                            }
                        }

                        // Ends the 1 s single-match pause; focus is restored on the UI thread.
                        if (fechaEnabled <= DateTime.Now) {
                            fechaEnabled = DateTime.MaxValue;
                            fechaDroppedDown = DateTime.MaxValue;
                            Enabled = true;
                            this.BeginInvoke(new MethodInvoker(delegate {
                                Focus();
                            }));
                        }

                        if (fechaDroppedDown <= DateTime.Now) {
                            Desplegar();
                        }
                    }));

                    // Waits about 100 ms between passes; the loop stops once the control is
                    // disposed.
                    ventana.WaitOne(100);
                } while (!IsDisposed);
            } catch (Exception e) {
                Log.Error(e);
            }
        }

        private void Desplegar() {
            // The deadline is cleared first, so each scheduling opens the list once.
            fechaDroppedDown = DateTime.MaxValue;

            string txt = Text;
            DroppedDown = true;
            // Opening the list can replace the text with the selected item; the typed text is put
            // back.
            if (SelectedItem != null && Text != txt) {
                AsignarTexto(txt);
            }
        }

        /// <summary>
        /// Binds listGerarquiaActual; marcaAuto controls whether the caret moves to the end when
        /// the text is untouched.
        /// </summary>
        private void AsignarLista(bool marcaAuto = true) {
            if (listGerarquiaActual == listGerarquiaOriginal) {
                tokenGerarquia = null;
            }

            var txt = Text;

            bool asignaItem = false;

            if (setSelectedValue != null) {
                var tmp = listGerarquiaActual.FirstOrDefault(m => m.Key == setSelectedValue);
                if (tmp.Key != null) {
                    var index = listGerarquiaActual.IndexOf(tmp);
                    // KeyValuePair is immutable, so the matching row is replaced with its value
                    // trimmed.
                    listGerarquiaActual[index] = new KeyValuePair<string, string>(tmp.Key, tmp.Value.Trim());
                }
            }

            // Captured before binding, because binding can raise OnSelectedValueChanged, which may
            // consume setSelectedValue; the return below then keeps the selection made there.
            asignaItem = (setSelectedValue != null);

            DataSource = listGerarquiaActual;

            if (setSelectedValue == null && asignaItem) {
                return;
            }

            if (setSelectedValue != null) {
                // The pending value is cleared only if the control accepted it; otherwise it stays
                // for a later rebind.
                SelectedValue = setSelectedValue;
                if (SelectedValue != null) {
                    setSelectedValue = null;
                }
            } else {
                // Binding can overwrite the typed text; it is restored when an item ended up
                // selected.
                if (SelectedItem != null && Text != txt) {
                    AsignarTexto(txt);
                } else {
                    // No esperar a winform		
                    if (marcaAuto) {
                        SelectionStart = Text.Length;
                    }
                }
            }
        }
        private void AsignarTexto(string text) {
            Text = text;
            // Keeps the caret at the end so typing continues naturally.
            SelectionStart = Text.Length;
        }

        private void ActivarEnter() {
            // After 250 ms, the text selection is cleared and OnEnter may start opening the list.
            System.Threading.Thread.Sleep(250);
            try {
                this.Invoke(new MethodInvoker(delegate {
                    this.Select(0, 0);
                }));
            } catch (Exception e) {
                // As in AbrirLista: a control already gone can no longer be invoked.
                Log.Error(e);
            }
            this.enterActivo = true;
        }

        private void AbrirLista() {
            try {
                // A 200 ms pause, then the list opens only if nothing is selected; all text is
                // selected whenever the list was closed.
                ventana.WaitOne(200);
                this.Invoke(new MethodInvoker(delegate {
                    if (!DroppedDown) {
                        if (SelectedItem == null) {
                            DroppedDown = true;
                        }
                        SelectAll();
                    }
                }));
            } catch (Exception e) {
                Log.Error(e);
            }
        }
    }
}
