/*
 * The field model of FormFormulario: one ConfiguracionElementos per field, with its kind, its
 * caption and where the caption goes. The form writes valor (the remembered value when it is
 * null), posicionElemento and list back into the element while it builds the dialog.
 */
using System.Collections.Generic;

namespace Utilidades.Forms {
    public enum TipoElemento {
        textBox,
        label,
        numericUpDown,
        comboBox,
        checkBox,
        file,
        boton,
        radioButton
    }

    public enum PosicionElemento {
        NoDefinido,
        InfoIzquierdaElementoDerecha,
        InfoArribaElementoAbajo,
        SoloElemento
    }

    public enum AlinearElemento {
        Eje,
        Centro,
        Izquierda,
        Derecha,
        Ninguno
    }

    public class ConfiguracionElementos {
        /// <summary>
        /// Key of the value in GetValor and in the remembered values, and Tag of the control.
        /// </summary>
        public string id;
        /// <summary>
        /// Caption, button text or radio group title.
        /// </summary>
        public string texto;
        public TipoElemento tipoElemento;
        public PosicionElemento posicionElemento;
        /// <summary>
        /// Initial value: ";"-joined paths for file fields, "True"/"False" for check boxes.
        /// </summary>
        public string valor;
        /// <summary>
        /// Limits of a numericUpDown.
        /// </summary>
        public double? min;
        public double? max;
        /// <summary>
        /// Width of a numericUpDown.
        /// </summary>
        public int tamaño;
        /// <summary>
        /// Combo items, button captions or radio options.
        /// </summary>
        public List<string> list;
        /// <summary>
        /// Choosing this element accepts the form.
        /// </summary>
        public bool aceptar;
        public string fileInitialDirectory;
        public string fileFilter;
        public bool multi;
        /// <summary>
        /// An empty value stops the form from being accepted.
        /// </summary>
        public bool obligatorio;
    }
}
