/*
 * Settings of the library: the files and tags of the XML repository (XML.cs). Application-scoped,
 * with their default values here; a program may override them in its .config file.
 */
using System.Configuration;

namespace Utilidades.Properties
{
    /// <summary>
    /// Each property reads its value through the base indexer with its own name as the key, so a
    /// property renamed without its string raises SettingsPropertyNotFoundException on first read.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so that access from several threads goes through a
        /// lock; Default hands out that same instance every time.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// No setters: application-scoped values stay read-only at run time, and the
        /// DefaultSettingValue text applies when the .config file gives none.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("PropiedadesAplicacion.xml")]
        public string ASPropiedadesAplicacionXML { get { return (string)this["ASPropiedadesAplicacionXML"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("PropiedadesAplicacionDefecto.xml")]
        public string ASPropiedadesAplicacionDefectoXML { get { return (string)this["ASPropiedadesAplicacionDefectoXML"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("PropiedadesAplicacionUpdate.xml")]
        public string ASPropiedadesAplicacionUpdate { get { return (string)this["ASPropiedadesAplicacionUpdate"]; } }

        /// <summary>
        /// Only an extension, not a full file name, unlike the three XML file settings above.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue(".bak")]
        public string ASPropiedadesAplicacionXMLBackup { get { return (string)this["ASPropiedadesAplicacionXMLBackup"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("PropiedadesAplicacion")]
        public string ASPropiedadesAplicacionRaiz { get { return (string)this["ASPropiedadesAplicacionRaiz"]; } }

        /// <summary>
        /// Borrar, Reemplazar and Añadir are the defaults of three sibling tag settings; each can
        /// be overridden separately in the .config file.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("Borrar")]
        public string ASPropiedadesAplicacionUpdateBorradoTag { get { return (string)this["ASPropiedadesAplicacionUpdateBorradoTag"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("Reemplazar")]
        public string ASPropiedadesAplicacionUpdateReemplazoTag { get { return (string)this["ASPropiedadesAplicacionUpdateReemplazoTag"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("Añadir")]
        public string ASPropiedadesAplicacionUpdateAñadeTag { get { return (string)this["ASPropiedadesAplicacionUpdateAñadeTag"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("Configuracion")]
        public string ASPropiedadesAplicacionPathConfiguracionTag { get { return (string)this["ASPropiedadesAplicacionPathConfiguracionTag"]; } }

        /// <summary>
        /// Separator and tag names of the tree settings, grouped under the TAsArbol prefix; the
        /// separator default is a single pipe character.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("|")]
        public string TAsArbolSeparadorXML { get { return (string)this["TAsArbolSeparadorXML"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("Nodo")]
        public string TAsArbolNodoNodoTag { get { return (string)this["TAsArbolNodoNodoTag"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("nivel")]
        public string TAsArbolNodoNivelTag { get { return (string)this["TAsArbolNodoNivelTag"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("key")]
        public string TAsArbolNodoKeyTag { get { return (string)this["TAsArbolNodoKeyTag"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("titulo")]
        public string TAsArbolNodoTituloTag { get { return (string)this["TAsArbolNodoTituloTag"]; } }

        /// <summary>
        /// A single dot by default; like the others, the value is a plain string with no check that
        /// it is non-empty.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue(".")]
        public string TAsArbolKeyConcatenaPuntos { get { return (string)this["TAsArbolKeyConcatenaPuntos"]; } }
    }
}
