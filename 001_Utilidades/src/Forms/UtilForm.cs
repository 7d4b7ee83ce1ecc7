/*
 * Helpers for windows driven from other threads.
 */
using System.Threading;
using System.Windows.Forms;

namespace Utilidades {
    public static class UtilForm {
        /// <summary>
        /// Application.DoEvents while keyboard and mouse messages are dropped, so the user can't
        /// act on the window while the queue is processed.
        /// </summary>
        public static void DoEventsBlockingInput() {
            FiltroEntrada filtro = new FiltroEntrada();
            Application.AddMessageFilter(filtro);
            try {
                Application.DoEvents();
            } finally {
                Application.RemoveMessageFilter(filtro);
            }
        }

        class FiltroEntrada : IMessageFilter {
            // Mono keeps one filter list for all threads, so only this thread's input is dropped.
            readonly Thread hilo = Thread.CurrentThread;

            // WM_KEYFIRST..WM_KEYLAST and WM_MOUSEFIRST..WM_MOUSELAST
            public bool PreFilterMessage(ref Message m) => Thread.CurrentThread == hilo && ((m.Msg >= 0x100 && m.Msg <= 0x109) || (m.Msg >= 0x200 && m.Msg <= 0x20E));
        }

        /// <summary>
        /// Sets the result on the form's thread, which closes a modal dialog.
        /// </summary>
        public static void SetDialogResult(Form form, DialogResult resultado) {
            if (form.InvokeRequired) {
                form.Invoke(new MethodInvoker(delegate {
                    form.DialogResult = resultado;
                }));
            } else {
                form.DialogResult = resultado;
            }
        }
    }
}
