/*
 * Messages for the user.
 */
using System.Windows.Forms;

namespace Utilidades {
    public static class PeticionUsuario {
        /// <summary>
        /// Shows texto in a message box owned by the control's form, captioned with the form's title.
        /// </summary>
        public static DialogResult Mensaje(Control owner, string texto, MessageBoxButtons botones = MessageBoxButtons.OK) {
            Form form = owner?.FindForm();
            return MessageBox.Show(form, texto, form?.Text ?? string.Empty, botones);
        }
    }
}
