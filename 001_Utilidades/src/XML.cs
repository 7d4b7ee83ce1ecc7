/*
 * Keeps one shared, lazily loaded XmlDocument of application settings, whose file path is fixed on
 * first load from settings relative to the application folder, with a default file used when the
 * main one is absent. Read helpers search that tree, or any node passed in, by tag, attribute or
 * text. Write helpers reload the file under a lock, find their target again through an indexed
 * XPath from GetXPath, change it and save the whole document. RepositorioUpdate merges an update
 * file into the repository file in delete, replace, add order, and other helpers rewrite text in
 * XML files, encode text and build a tree from DataTable columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Data;
using System.IO;


namespace Utilidades
{
    /// <summary>
    /// All members are static, so every caller in the process shares the same repository document,
    /// its path and the lock taken on that document.
    /// </summary>
    public class XML
    {
        // Contiene todas las propiedades y configuraciones de la aplicación
        private static XmlDocument xmlPropiedadesAplicación;

        /// <summary>
        /// Set the first time CargaRepositorio runs and never cleared, so the file chosen then, main
        /// or default, is the one every later load and save uses, even if the main file appears
        /// afterwards, until CargaRepositorio(string) names another file.
        /// </summary>
        private static string rutaPropiedadesAplicación;
        /// <summary>
        /// Reading this property loads the repository on first use and afterwards returns the
        /// cached document without touching the disk; assigning it swaps the shared document but
        /// keeps the stored path, so GuardaRepositorio would then write the assigned document over
        /// the repository file.
        /// </summary>
        public static XmlDocument xmlRepositorio
        {
            get
            {
                return CargaRepositorio(false);
            }
            set
            {
                xmlPropiedadesAplicación = value;
            }
        }

        /// <summary>
        /// Carga o recarga el fichero XML que sirve de repositorio
        /// </summary>
        /// <param name="rutaRepositorio">Ruta del fichero XML</param>
        /// <returns>Fichero XML</returns>
        public static XmlDocument CargaRepositorio(string rutaRepositorio)
        {
            rutaRepositorio = Files.GetRutaAbsoluta(rutaRepositorio);
            Log.Info("Cargando repositorio del XML: " + rutaRepositorio);
            // The given file becomes the stored repository path and is reread, so the caller
            // receives its current content rather than a cached copy, and later saves go to it.
            rutaPropiedadesAplicación = rutaRepositorio;
            CargaRepositorio(true);
            return xmlPropiedadesAplicación;
        }

        /// <summary>
        /// Carga o recarga el fichero XML que sirve de repositorio
        /// </summary>
        /// <param name="recarga">Recarga del fichero XML</param>
        /// <returns>Fichero XML</returns>
        public static XmlDocument CargaRepositorio(bool recarga)
        {
            // The setting is appended to the base directory as it stands, so it holds a path
            // relative to the application folder.
            if (rutaPropiedadesAplicación == null)
            {

                rutaPropiedadesAplicación = AppDomain.CurrentDomain.BaseDirectory + Properties.Settings.Default.ASPropiedadesAplicacionXML;
                // When the main settings file is absent the default file is used instead; that
                // choice is stored and not revisited.
                if (!File.Exists(rutaPropiedadesAplicación))
                {
                    rutaPropiedadesAplicación = AppDomain.CurrentDomain.BaseDirectory + Properties.Settings.Default.ASPropiedadesAplicacionDefectoXML;
                }

            }
            // A cached document is reread only on explicit request or when nothing has been loaded
            // yet.
            if (recarga || xmlPropiedadesAplicación == null)
            {
                // The document instance is created once and reused across reloads, so references
                // to the document itself stay valid; Load replaces its content, so nodes obtained
                // before a reload no longer belong to it.
                if (xmlPropiedadesAplicación == null)
                {
                    xmlPropiedadesAplicación = new XmlDocument();
                }

                // Write methods lock this same instance before reloading; Monitor locks are
                // reentrant, so their nested call into this method on the same thread does not
                // block.
                lock (xmlPropiedadesAplicación)
                {
                    // If neither file exists nothing is loaded and no error is raised: the first
                    // call returns an empty document and a later reload keeps whatever content was
                    // already there.
                    if (File.Exists(rutaPropiedadesAplicación))
                    {
                        Log.Debug("Cargando repositorio: " + rutaPropiedadesAplicación);
                        xmlPropiedadesAplicación.Load(rutaPropiedadesAplicación);
                    }
                }
            }
            return xmlPropiedadesAplicación;
        }

        public static void GuardaRepositorio()
        {
            // Nothing is written when the repository was never loaded; otherwise the whole
            // in-memory document overwrites the file at the stored path.
            if (xmlPropiedadesAplicación != null)
            {
                Log.Debug("Guardando repositorio: " + rutaPropiedadesAplicación + "...");
                xmlPropiedadesAplicación.Save(rutaPropiedadesAplicación);
            }
        }

        /// <summary>
        /// Devuelve el primer nodo recorriendo todos los nodos del árbol
        /// </summary>
        public static XmlNode GetPrimerNodo(string tagNodo, bool nodoError = false)
        {
            // Lookup goes through GetElementsByTagName, which scans every element at any depth in
            // document order, so the first element with that name anywhere in the repository wins.
            if (xmlPropiedadesAplicación == null)
            {
                CargaRepositorio(false);
            }
            if (xmlPropiedadesAplicación != null)
            {
                XmlNodeList nodos = xmlPropiedadesAplicación.GetElementsByTagName(tagNodo);
                if (nodos.Count > 0)
                {
                    return nodos[0];
                }
            }
            // Reached both when the tag is absent and when no document could be created; the error
            // is logged only on request and null is returned either way.
            if (nodoError)
            {
                Log.Error("No existe el nodo \"" + tagNodo + "\" en el fichero XML", nodoError);
            }
            return null;
        }

        /// <summary>
        /// Depth-first preorder search: each child is compared before its own subtree is searched,
        /// and that subtree before the next sibling, so the first match in document order is
        /// returned and a null parent gives null. Comments are not skipped but carry the name
        /// "#comment", so they only match that literal tag.
        /// </summary>
        public static XmlNode GetPrimerNodo(string tagNodo, XmlNode nodoPadre, bool buscarEnHijos)
        {
            if (nodoPadre != null)
            {
                foreach (XmlNode hijo in nodoPadre)
                {
                    if (hijo.Name == tagNodo)
                    {
                        return hijo;
                    }

                    if (buscarEnHijos)
                    {
                        XmlNode resulHijo = GetPrimerNodo(tagNodo, hijo, buscarEnHijos);
                        if (resulHijo != null)
                        {
                            return resulHijo;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the named attribute's value from the node and then from every descendant in
        /// document order; comment nodes are skipped together with anything under them.
        /// </summary>
        public static List<string> GetListValoresAtributo(XmlNode nodo, string nombreAtributo, bool permitirRepetidos)
        {
            List<string> lsValores = new List<string>();
            if (nodo != null && nodo.NodeType != XmlNodeType.Comment)
            {
                if (nodo.Attributes != null && nodo.Attributes[nombreAtributo] != null)
                {
                    // On this first check the list is still empty, so the node's own value is
                    // always added; duplicates are only filtered when the children's values are
                    // merged below.
                    if (permitirRepetidos || !lsValores.Contains(nodo.Attributes[nombreAtributo].Value))
                    {
                        lsValores.Add(nodo.Attributes[nombreAtributo].Value);
                    }
                }
                if (nodo.HasChildNodes)
                {
                    foreach (XmlNode hijo in nodo.ChildNodes)
                    {
                        foreach (string valorHijo in GetListValoresAtributo(hijo, nombreAtributo, permitirRepetidos))
                        {
                            // Without repeats, a value is added only if not already present.
                            // Example: a node with a="x" whose children have a="x" and a="y"
                            // yields [x, y], or [x, x, y] when repeats are allowed.
                            if (permitirRepetidos || !lsValores.Contains(valorHijo))
                            {
                                lsValores.Add(valorHijo);
                            }
                        }
                    }
                }

            }
            return lsValores;
        }

        // parámetro esValor: si es true reemplaza las cadenas que contenga el origen en su valor, 
        // si es false solo admite atributos cuyo valor exacto (Igual) se cambie por el otro
        public static bool ReemplazaEnXML(string fichero, string[] origen, string[] destino, bool esValor)
        {
            bool cambio = false;
            if (fichero != null)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(fichero);

                // The navigator is positioned on the root node, which has no siblings, so the walk
                // below covers exactly the root and everything under it.
                XPathNavigator navigator = xmlDoc.CreateNavigator();
                //  Move to the document node (top level node in the document)
                navigator.MoveToRoot();
                // Replaces the children with the String
                if (XMLReemplazaTexto(ref navigator, origen, destino, esValor))
                {
                    Log.Debug("Guardando modificaciones del XML: " + fichero + "...");
                    // The same path that was loaded is overwritten; comments keep their content,
                    // since the walk never changes them.
                    xmlDoc.Save(fichero);
                    cambio = true;
                }
                xmlDoc = null;
            }
            return cambio;
        }

        /// <summary>
        /// Visits the current node and each of its following siblings, handling each node's
        /// children first and then its own value and attributes. The navigator is passed by
        /// reference and moved, and every descent is undone with MoveToParent, so on return it sits
        /// on the last sibling of the level where it started. The result is true if any value
        /// changed at any depth.
        /// </summary>
        static bool XMLReemplazaTexto(ref XPathNavigator node, string[] origen, string[] destino, bool esValor)
        {
            bool cambio = false;
            do
            {
                // No hace nada con los nodos de tipo comentario
                if (node.NodeType != XPathNodeType.Comment)
                {
                    // Children are processed before the node's own value. Only nodes without
                    // children (text) are rewritten, so an element never rewrites again the text
                    // already rewritten below it.
                    if (node.HasChildren)
                    {
                        node.MoveToFirstChild();
                        if (XMLReemplazaTexto(ref node, origen, destino, esValor))
                        {
                            cambio = true;
                        }
                        // Returns from the last child reached by the recursion to this node, so
                        // MoveToNext below continues with this node's siblings.
                        node.MoveToParent();
                    }
                    if (esValor && !node.HasChildren)
                    {
                        // Pairs are applied in order against the freshly read value, so a later
                        // pair also sees the output of earlier ones: with origen ["a","b"] and
                        // destino ["b","c"], the value "a" becomes "b" and then "c".
                        for (int i = 0; i < origen.Length; i++)
                        {
                            if (node.Value.Contains(origen[i]))
                            {
                                node.SetValue(node.Value.Replace(origen[i], destino[i]));
                                cambio = true;
                            }
                        }
                    }
                    if (node.HasAttributes)
                    {
                        // Attributes are reached only through the attribute axis, not as children,
                        // so they need this separate loop; MoveToParent afterwards moves from the
                        // last attribute back to its element.
                        node.MoveToFirstAttribute();
                        do
                        {
                            for (int i = 0; i < origen.Length; i++)
                            {
                                if (esValor && node.Value.Contains(origen[i]))
                                {
                                    node.SetValue(node.Value.Replace(origen[i], destino[i]));
                                    cambio = true;
                                }
                                else if (!esValor && node.Name == origen[i] && node.Value != destino[i])
                                {
                                    // Only written when the value actually differs, so an
                                    // attribute that already holds destino[i] does not count as a
                                    // change and cannot cause a save on its own.
                                    node.SetValue(destino[i]);
                                    cambio = true;
                                }
                            }
                        }
                        while (node.MoveToNextAttribute());
                        node.MoveToParent();
                    }
                }
            }
            while (node.MoveToNext());
            return cambio;
        }


        /// <summary>
        /// Applies a pending update file to the repository file and returns a text log of every
        /// step, or an empty string when there is no update file. It works on its own copies loaded
        /// from disk, not on the shared document, so the cached repository keeps its old content
        /// until CargaRepositorio(true) is called.
        /// </summary>
        public static string RepositorioUpdate()
        {
            StringBuilder logUpdate = new StringBuilder();
            string rutaUpdateXML = AppDomain.CurrentDomain.BaseDirectory + Properties.Settings.Default.ASPropiedadesAplicacionUpdate;
            // The update file's presence is the only trigger; it is deleted after a successful
            // save, so each update is applied once.
            if (File.Exists(rutaUpdateXML))
            {
                logUpdate.AppendLine("INICIO Actualización del repositorio:");

                // Copia de seguridad del fichero original como backup
                string rutaAplicacionXML = AppDomain.CurrentDomain.BaseDirectory + Properties.Settings.Default.ASPropiedadesAplicacionXML;
                // The current file is copied first, overwriting any earlier backup, so the content
                // before this update is kept even if a later step throws.
                File.Copy(rutaAplicacionXML, rutaAplicacionXML + Properties.Settings.Default.ASPropiedadesAplicacionXMLBackup, true);

                // Se carga el repositorio actualizado
                XmlDocument docUpdateXML = new XmlDocument();
                docUpdateXML.Load(rutaUpdateXML);

                // Se carga el repositorio del lado de la aplicación
                XmlDocument docAppXML = new XmlDocument();
                docAppXML.Load(rutaAplicacionXML);

                // Se borran nodos marcados
                foreach (XmlNode nodoBorrar in (System.Collections.IEnumerable)docUpdateXML[Properties.Settings.Default.ASPropiedadesAplicacionRaiz][Properties.Settings.Default.ASPropiedadesAplicacionUpdateBorradoTag] ?? new XmlNode[0])
                {
                    // Each entry under the delete section names a dot-separated path to its parent
                    // nodes, optionally narrowed by the entry's attributes; the entry's first
                    // child gives the tag to remove.
                    List<XmlNode> lsNodosPadreEncontrados = UpdatePathNavegaNodos(docAppXML, nodoBorrar);
                    if (lsNodosPadreEncontrados != null && lsNodosPadreEncontrados.Count > 0)
                    {
                        for (int i = lsNodosPadreEncontrados.Count - 1; i >= 0; i--)
                        {
                            // Under each matched parent every descendant with that tag is removed;
                            // the search stops at a match, so nested nodes with the same tag go
                            // together with their outer node.
                            List<XmlNode> lsNodosTagBorrar = GetNodosPorTag(lsNodosPadreEncontrados[i], nodoBorrar.ChildNodes[0].Name);
                            if (lsNodosTagBorrar != null && lsNodosTagBorrar.Count > 0)
                            {
                                for (int j = lsNodosTagBorrar.Count - 1; j >= 0; j--)
                                {
                                    logUpdate.AppendLine(" - Se ha borrado el objeto \"" + lsNodosTagBorrar[j].Name + "\" en la ruta \"" + lsNodosTagBorrar[j].ParentNode.Name + "\"");
                                    // The lists are snapshots taken before removal, so deleting
                                    // nodes from the document does not change what the loops
                                    // visit.
                                    lsNodosTagBorrar[j].ParentNode.RemoveChild(lsNodosTagBorrar[j]);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A path that matches nothing is logged and skipped; the update continues
                        // with the next entry.
                        logUpdate.AppendLine(" - ERROR! no se ha encontrado el objeto \"" + nodoBorrar.ChildNodes[0].Name + "\" a borrar en la ruta \"" + nodoBorrar.Name + "\"");
                    }
                }

                // Se reemplazan nodos marcados
                foreach (XmlNode nodoReemplazar in (System.Collections.IEnumerable)docUpdateXML[Properties.Settings.Default.ASPropiedadesAplicacionRaiz][Properties.Settings.Default.ASPropiedadesAplicacionUpdateReemplazoTag] ?? new XmlNode[0])
                {
                    // Deletions run before replacements and additions, so an item deleted and
                    // re-added in the same update ends with only the new copy.
                    List<XmlNode> lsNodosPadreEncontrados = UpdatePathNavegaNodos(docAppXML, nodoReemplazar);
                    if (lsNodosPadreEncontrados != null && lsNodosPadreEncontrados.Count > 0)
                    {
                        for (int i = lsNodosPadreEncontrados.Count - 1; i >= 0; i--)
                        {
                            // Unlike delete and add, which use only the entry's first child, every
                            // child of a replace entry is applied, each replacing all same-tag
                            // descendants under every matched parent.
                            for (int j = 0; j < nodoReemplazar.ChildNodes.Count; j++)
                            {
                                List<XmlNode> lsNodosTagReemplazar = GetNodosPorTag(lsNodosPadreEncontrados[i], nodoReemplazar.ChildNodes[j].Name);
                                if (lsNodosTagReemplazar != null && lsNodosTagReemplazar.Count > 0)
                                {
                                    for (int k = lsNodosTagReemplazar.Count - 1; k >= 0; k--)
                                    {
                                        logUpdate.AppendLine(" - Se ha reemplazado el objeto \"" + lsNodosTagReemplazar[k].Name + "\" en la ruta \"" + lsNodosTagReemplazar[k].ParentNode.Name + "\"");
                                        // Nodes from the update document cannot be inserted into
                                        // another document directly, so a deep copy is imported; a
                                        // fresh copy is made per target because one node can have
                                        // only one parent.
                                        XmlNode nuevo = docAppXML.ImportNode(nodoReemplazar.ChildNodes[j], true);
                                        lsNodosTagReemplazar[k].ParentNode.ReplaceChild(nuevo, lsNodosTagReemplazar[k]);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        logUpdate.AppendLine(" - ERROR! no se ha encontrado el objeto \"" + nodoReemplazar.ChildNodes[0].Name + "\" a reemplazar en la ruta \"" + nodoReemplazar.Name + "\"");
                    }
                }

                // Se añaden nodos marcados
                foreach (XmlNode nodoAñadir in (System.Collections.IEnumerable)docUpdateXML[Properties.Settings.Default.ASPropiedadesAplicacionRaiz][Properties.Settings.Default.ASPropiedadesAplicacionUpdateAñadeTag] ?? new XmlNode[0])
                {
                    List<XmlNode> lsNodosPadreEncontrados = UpdatePathNavegaNodos(docAppXML, nodoAñadir);
                    if (lsNodosPadreEncontrados != null && lsNodosPadreEncontrados.Count > 0)
                    {
                        for (int i = lsNodosPadreEncontrados.Count - 1; i >= 0; i--)
                        {
                            // The entry's first child is appended as the last child of every
                            // matched parent, without checking whether an equal node already
                            // exists there.
                            logUpdate.AppendLine(" - Se ha añadido el objeto \"" + nodoAñadir.ChildNodes[0].Name + "\" en la ruta \"" + lsNodosPadreEncontrados[i].Name + "\"");
                            XmlNode nuevo = docAppXML.ImportNode(nodoAñadir.ChildNodes[0], true);
                            lsNodosPadreEncontrados[i].AppendChild(nuevo);
                        }
                    }
                    else
                    {
                        logUpdate.AppendLine(" - ERROR! no se ha encontrado el objeto \"" + nodoAñadir.ChildNodes[0].Name + "\" a añadir en la ruta \"" + nodoAñadir.Name + "\"");
                    }
                }

                Log.Debug("Guardando modificaciones en el repositorio: " + rutaAplicacionXML + "...");
                // The file is saved before the update file is deleted, so if saving throws, the
                // update file stays and the update runs again next time.
                docAppXML.Save(rutaAplicacionXML);
                File.Delete(rutaUpdateXML);
                return logUpdate.ToString();
            }
            return string.Empty;
        }

        // Separa los paths del XML en la ruta
        static List<XmlNode> UpdatePathNavegaNodos(XmlDocument doc, XmlNode node)
        {
            // Resolves an update entry to the repository nodes it targets. The entry's tag is
            // split on dots and each part is searched among the descendants of the nodes found so
            // far, starting from the document's second child, taken as the root element after the
            // XML declaration. Example: an entry "Modulos.Modulo" with id="3" collects every
            // Modulo under every Modulos and then keeps only those whose id is "3".
            string[] paths = node.Name.Split('.');
            // La primera posición de la lista siempre es el nodo raiz
            List<XmlNode> lsNodosTemp = new List<XmlNode>();
            lsNodosTemp.Add(doc.ChildNodes[1]);

            for (int i = 0; i < paths.Length; i++)
            {
                List<XmlNode> lsNodosPath = lsNodosTemp;
                lsNodosTemp = new List<XmlNode>();

                foreach (XmlNode nodoPadreTemp in lsNodosPath)
                {
                    // GetNodosPorTag searches all descendants, not only direct children, so a path
                    // part may skip intermediate levels; once a part matches nothing, the list
                    // stays empty for the rest of the path.
                    List<XmlNode> lsNodoHijosEncontrado = GetNodosPorTag(nodoPadreTemp, paths[i]);
                    if (lsNodoHijosEncontrado != null && lsNodoHijosEncontrado.Count > 0)
                    {
                        lsNodosTemp.AddRange(lsNodoHijosEncontrado.ToArray());
                    }
                }
            }

            // Si la busqueda es por nivel de agrupación también se filtra por sus atributos
            if (node.Attributes.Count > 0)
            {
                // Every attribute of the entry must be present on the candidate with exactly the
                // same value; candidates are removed walking backwards so RemoveAt does not shift
                // ones still to be checked.
                for (int i = lsNodosTemp.Count - 1; i >= 0; i--)
                {
                    for (int j = 0; j < node.Attributes.Count; j++)
                    {
                        if (lsNodosTemp[i].Attributes[node.Attributes[j].Name] == null || lsNodosTemp[i].Attributes[node.Attributes[j].Name].Value != node.Attributes[j].Value)
                        {
                            lsNodosTemp.RemoveAt(i);
                            break;
                        }
                    }
                }
            }

            return lsNodosTemp;
        }

        /// <summary>
        /// Searches the shared repository, loading it on first use. A call with only a tag binds to
        /// this overload rather than the params one.
        /// </summary>
        public static List<XmlNode> GetNodosPorTag(string tag)
        {
            return GetNodosPorTag(xmlRepositorio, tag);
        }

        /// <summary>
        /// With parent tags, the first is found anywhere in the repository and each next one as the
        /// first descendant with that tag under the previous; the final tag is then searched under
        /// the last parent found, and a null parent yields an empty list.
        /// </summary>
        public static List<XmlNode> GetNodosPorTag(string tag, params string[] tagPadres)
        {
            if (tagPadres != null && tagPadres.Length > 0)
            {
                XmlNode padreBusqueda = null;
                foreach (string tagPadre in tagPadres)
                {
                    if (padreBusqueda != null)
                    {
                        padreBusqueda = GetNodoPorTag(padreBusqueda, tagPadre);
                    }
                    else
                    {
                        padreBusqueda = GetPrimerNodo(tagPadre);
                    }
                }
                return GetNodosPorTag(padreBusqueda, tag);
            }
            else
            {
                return GetNodosPorTag(xmlRepositorio, tag);
            }
        }
        /// <summary>
        /// Index 1 is taken as the root element, which holds for documents whose first child is the
        /// XML declaration.
        /// </summary>
        public static List<XmlNode> GetNodosPorTag(XmlDocument xmlDoc, string tag)
        {
            // La primera posición hijo de un IMLDocumento suele ser la declaración inicial
            return GetNodosPorTag(xmlDoc.ChildNodes[1], tag);

        }
        /// <summary>
        /// Returns the first match in document order from the shared repository, or null.
        /// </summary>
        public static XmlNode GetNodoPorTag(string tag)
        {
            List<XmlNode> nodos = GetNodosPorTag(tag);
            if (nodos != null && nodos.Count > 0)
            {
                return nodos[0];
            }
            else
            {
                return null;
            }
        }

        public static XmlNode GetNodoPorTag(XmlNode nodoPadre, string tag)
        {
            List<XmlNode> nodos = GetNodosPorTag(nodoPadre, tag);
            if (nodos != null && nodos.Count > 0)
            {
                return nodos[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Collects every non-comment descendant named tag, in document order. When a node matches,
        /// its own subtree is not searched, so for an element a that contains another a only the
        /// outer one is returned.
        /// </summary>
        public static List<XmlNode> GetNodosPorTag(XmlNode nodoPadre, string tag)
        {
            List<XmlNode> nodosTemp = new List<XmlNode>();
            if (nodoPadre != null)
            {
                foreach (XmlNode nodo in nodoPadre)
                {
                    if (nodo.NodeType != XmlNodeType.Comment)
                    {
                        if (nodo.Name == tag)
                        {
                            nodosTemp.Add(nodo);
                        }
                        else
                        {
                            List<XmlNode> hijos = GetNodosPorTag(nodo, tag);
                            if (hijos != null && hijos.Count > 0)
                            {
                                nodosTemp.AddRange(hijos.ToArray());
                            }
                        }
                    }
                }
            }
            return nodosTemp;
        }

        /// <summary>
        /// Walks up from the node's parent through every ancestor, the document included, and
        /// reports whether any has the given name; the node itself is not compared.
        /// </summary>
        public static bool EsHijo(XmlNode nodoHijo, string tagPadre)
        {
            XmlNode nodoPadre = nodoHijo;
            while ((nodoPadre = nodoPadre.ParentNode) != null)
            {
                if (nodoPadre.Name == tagPadre)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Añade un nuevo nodo hijo a su nodo padre
        /// </summary>
        /// <param name="nodoPadre">Nodo a añadir al final de la lista de hijos</param>
        /// <param name="nodoHijo">Nodo hijo a añadir al padre</param>
        /// <returns>Nodo añadido</returns>
        public static XmlNode AñadeHijo(XmlNode nodoPadre, string nodoHijo)
        {
            return AñadeHijo(nodoPadre, nodoHijo, null, null, null);
        }

        /// <summary>
        /// Añade un nuevo nodo hijo a su nodo padre
        /// </summary>
        /// <param name="nodoPadre">Nodo a añadir al final de la lista de hijos</param>
        /// <param name="nodoHijo">Nodo hijo a añadir al padre</param>
        /// <param name="arrNombreAtributos">Lista de atributos del nodo hijo a añadir al padre</param>
        /// <param name="arrValorAtributos">Lista de valores de atributos a añadir del nodo hijo a la del padre</param>
        /// <returns>Nodo añadido</returns>
        public static XmlNode AñadeHijo(XmlNode nodoPadre, string nodoHijo, string[] arrNombreAtributos, string[] arrValorAtributos)
        {
            return AñadeHijo(nodoPadre, nodoHijo, arrNombreAtributos, arrValorAtributos, null);
        }

        /// <summary>
        /// Añade un nuevo nodo hijo a su nodo padre
        /// </summary>
        /// <param name="xmlDoc">Documento XML que añade el nodo hijo</param>
        /// <param name="nodoPadre">Nodo a añadir al final de la lista de hijos</param>
        /// <param name="nodoHijo">Nodo hijo a añadir al padre</param>
        /// <returns>Nodo añadido</returns>
        [Obsolete("Eliminar XmlDocument del atributo")]
        public static XmlNode AñadeHijo(XmlDocument xmlDoc, XmlNode nodoPadre, string nodoHijo)
        {
            return AñadeHijo(nodoPadre, nodoHijo, null, null, null);
        }

        /// <summary>
        /// Añade un nuevo nodo hijo a su nodo padre
        /// </summary>
        /// <param name="xmlDoc">Documento XML que añade el nodo hijo</param>
        /// <param name="nodoPadre">Nodo a añadir al final de la lista de hijos</param>
        /// <param name="nodoHijo">Nodo hijo a añadir al padre</param>
        /// <param name="arrNombreAtributos">Lista de atributos del nodo hijo a añadir al padre</param>
        /// <param name="arrValorAtributos">Lista de valores de atributos a añadir del nodo hijo a la del padre</param>
        /// <returns>Nodo añadido</returns>
        [Obsolete("Eliminar XmlDocument del atributo")]
        public static XmlNode AñadeHijo(XmlDocument xmlDoc, XmlNode nodoPadre, string nodoHijo, string[] arrNombreAtributos, string[] arrValorAtributos)
        {
            return AñadeHijo(nodoPadre, nodoHijo, arrNombreAtributos, arrValorAtributos, null);
        }

        /// <summary>
        /// Añade un nuevo nodo hijo a su nodo padre
        /// </summary>
        /// <param name="xmlDoc">Documento XML que añade el nodo hijo</param>
        /// <param name="nodoPadre">Nodo a añadir al final de la lista de hijos</param>
        /// <param name="nodoHijo">Nodo hijo a añadir al padre</param>
        /// <param name="arrNombreAtributos">Lista de atributos del nodo hijo a añadir al padre</param>
        /// <param name="arrValorAtributos">Lista de valores de atributos a añadir del nodo hijo a la del padre</param>
        /// <param name="texto">Se asigna el valor del innerText del nodo</param>
        /// <returns>Nodo añadido</returns>
        [Obsolete("Eliminar XmlDocument del atributo")]
        public static XmlNode AñadeHijo(XmlDocument xmlDoc, XmlNode nodoPadre, string nodoHijo, string[] arrNombreAtributos, string[] arrValorAtributos, string texto)
        {
            return AñadeHijo(nodoPadre, nodoHijo, arrNombreAtributos, arrValorAtributos, texto);
        }

        /// <summary>
        /// Añade un nuevo nodo hijo a su nodo padre
        /// </summary>
        /// <param name="nodoPadre">Nodo a añadir al final de la lista de hijos. Puede ser el documento XML</param>
        /// <param name="nodoHijo">Nodo hijo a añadir al padre</param>
        /// <param name="arrNombreAtributos">Lista de atributos del nodo hijo a añadir al padre</param>
        /// <param name="arrValorAtributos">Lista de valores de atributos a añadir del nodo hijo a la del padre</param>
        /// <param name="texto">Se asigna el valor del innerText del nodo</param>
        /// <returns>Nodo añadido</returns>
        public static XmlNode AñadeHijo(XmlNode nodoPadre, string nodoHijo, string[] arrNombreAtributos, string[] arrValorAtributos, string texto)
        {
            // An empty tag name returns null without changing anything. The attribute names decide
            // how many attributes are created: a name without a matching value gets an empty
            // value, so names [a, b] with values [x] give a="x" and b="". The new element goes at
            // the end of the parent's children and is returned so callers can add to it.
            if (nodoPadre != null && nodoHijo != string.Empty)
            {
                // The element is created by the parent's owning document, so it can be appended
                // without importing.
                XmlNode nuevoNodo = nodoPadre.OwnerDocument.CreateNode(XmlNodeType.Element, nodoHijo, null);
                if (arrNombreAtributos != null)
                {
                    for (int i = 0; i < arrNombreAtributos.Length; i++)
                    {
                        XmlAttribute atributo = nodoPadre.OwnerDocument.CreateAttribute(arrNombreAtributos[i]);
                        if (arrValorAtributos != null && i < arrValorAtributos.Length)
                        {
                            atributo.Value = arrValorAtributos[i];
                        }
                        nuevoNodo.Attributes.Append(atributo);
                    }
                }
                // Null or empty text leaves the element without a text node.
                if (texto != null && texto != string.Empty)
                {
                    nuevoNodo.InnerText = texto;
                }

                nodoPadre.AppendChild(nuevoNodo);
                return nuevoNodo;
            }
            return null;
        }

        /// <summary>
        /// Delegates with one-element arrays; the result is the first match, or null.
        /// </summary>
        public static XmlNode GetNodoPorAtributo(XmlNode nodoPadre, string nombreAtributo, string valorAtributo, Test.TipoComparacion comparacion = Test.TipoComparacion.Igual, bool buscaEnHijos = false)
        {
            return GetNodoPorAtributo(nodoPadre, new string[] { nombreAtributo }, new string[] { valorAtributo }, comparacion, buscaEnHijos);
        }
        public static XmlNode GetNodoPorAtributo(XmlNode nodoPadre, string[] nombreAtributo, string[] valorAtributo, Test.TipoComparacion comparacion = Test.TipoComparacion.Igual, bool buscaEnHijos = false)
        {
            List<XmlNode> nodos = GetNodosPorAtributo(nodoPadre, nombreAtributo, valorAtributo, comparacion, 1, buscaEnHijos);
            // With a limit of 1 the list holds at most one node, so this test just means something
            // was found.
            if (nodos.Count == 1)
            {
                return nodos[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Busca un nodo por el valor de un atributo
        /// </summary>
        /// <param name="nodoPadre">Nodo que contiene el nodo a buscar</param>
        /// <param name="nombreAtributo">Nombre del atributo a localizar su valor</param>
        /// <param name="valorAtributo">Valor del atributo buscado</param>
        /// <returns>Nodo con el atributo encontrada<</returns>
        public static List<XmlNode> GetNodosPorAtributo(XmlNode nodoPadre, string nombreAtributo, string valorAtributo, Test.TipoComparacion comparacion = Test.TipoComparacion.Igual, int maxEncontrados = 0, bool buscaEnHijos = false)
        {
            return GetNodosPorAtributo(nodoPadre, new string[] { nombreAtributo }, new string[] { valorAtributo }, comparacion, maxEncontrados, buscaEnHijos);
        }

        /// <summary>
        /// Returns the child nodes whose named attributes all compare true with the given values,
        /// in document order. Empty name arrays, arrays of different lengths or a parent without
        /// children give an empty list. A maxEncontrados of 0 means no limit, since the count is
        /// never 0 right after an Add.
        /// </summary>
        public static List<XmlNode> GetNodosPorAtributo(XmlNode nodoPadre, string[] nombreAtributo, string[] valorAtributo, Test.TipoComparacion comparacion = Test.TipoComparacion.Igual, int maxEncontrados = 0, bool buscaEnHijos = false)
        {
            List<XmlNode> nodosTemp = new List<XmlNode>();
            if (nodoPadre != null && nodoPadre.HasChildNodes && nombreAtributo.Length > 0 && nombreAtributo.Length == valorAtributo.Length)
            {
                foreach (XmlNode nodo in nodoPadre.ChildNodes)
                {
                    if (nodo.NodeType != XmlNodeType.Comment)
                    {
                        // The loop stops at the first failing attribute, so the counter reaches
                        // the array length only when every pair matches; a missing attribute
                        // counts as a failure.
                        int coincidenciasValoresAtributos = 0;
                        for (int i = 0; i < nombreAtributo.Length; i++)
                        {
                            if (nodo.Attributes == null || nodo.Attributes[nombreAtributo[i]] == null || !Test.Comparar(nodo.Attributes[nombreAtributo[i]].Value, valorAtributo[i], comparacion))
                            {
                                break;
                            }
                            else
                            {
                                coincidenciasValoresAtributos++;
                            }
                        }
                        if (coincidenciasValoresAtributos == nombreAtributo.Length)
                        {
                            nodosTemp.Add(nodo);
                            // Stops scanning the remaining siblings once the limit is reached.
                            if (maxEncontrados == nodosTemp.Count)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Only non-matching nodes are searched below when buscaEnHijos is set,
                            // so descendants of a matching node are never returned.
                            if (buscaEnHijos && nodo.HasChildNodes)
                            {
                                List<XmlNode> hijos = GetNodosPorAtributo(nodo, nombreAtributo, valorAtributo, comparacion, maxEncontrados, buscaEnHijos);
                                if (hijos.Count > 0)
                                {
                                    nodosTemp.AddRange(hijos.ToArray());
                                    if (maxEncontrados == nodosTemp.Count)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return nodosTemp;
        }

        /// <summary>
        /// Busca el valor del nodo en la posición indicada
        /// </summary>
        /// <param name="nodoPadre">Nodo que contiene el nodo a buscar</param>
        /// <param name="nombreNodos">Nodo buscado</param>
        /// <param name="alternativa">Valor a devolver si el valor del nodo no se encuentra</param>
        /// <returns>Valor del nodo</returns>
        public static string ValorNodo(XmlNode nodoPadre, string alternativa, params string[] nombreNodos)
        {
            // Falls back to alternativa both when a node on the path is absent and when the final
            // node has empty text.
            string valor = ValorNodo(nodoPadre, nombreNodos);
            if (valor == null)
            {
                return alternativa;
            }
            else
            {
                return valor;
            }
        }

        /// <summary>
        /// Busca el valor del nodo en la posición indicada
        /// </summary>
        /// <param name="nodoPadre">Nodo que contiene el nodo a buscar</param>
        /// <param name="nombreNodos">Nodo buscado</param>
        /// <returns>Valor del nodo</returns>
        public static string ValorNodo(XmlNode nodoPadre, params string[] nombreNodos)
        {
            // Each name selects the first direct child element with that name of the previous
            // node, through the XmlNode indexer; with no names the parent's own text is returned,
            // and empty text counts as absent and gives null. Example: names ["A","B"] read the
            // text of the first B child of the first A child of nodoPadre.
            if (nodoPadre != null)
            {
                foreach (string tag in nombreNodos)
                {
                    nodoPadre = nodoPadre[tag];
                    if (nodoPadre == null)
                    {
                        return null;
                    }
                }
                if (nodoPadre.InnerText != null && nodoPadre.InnerText != string.Empty)
                {
                    return nodoPadre.InnerText;
                }
            }
            return null;
        }

        /// <summary>
        /// Busca en los valores del tag del innerText de los nodos
        /// </summary>
        /// <param name="nodoPadre">Nodo que contiene el nodo a buscar</param>
        /// <param name="tag">Tag del nodo comprobado</param>
        /// <param name="contenidoBuscar">innerText del nodo buscado</param>
        /// <returns>Nodo localizado</returns>
        public static XmlNode GetNodoPorContenido(XmlNode nodoPadre, string tag, string contenidoBuscar)
        {
            // Searches children before the node they belong to, so the deepest matching node is
            // returned first; with a null tag any node matches, which can make a text node itself
            // the result. An element's InnerText joins all its descendant text, so the comparison
            // is against that whole string.
            foreach (XmlNode hijo in nodoPadre)
            {
                if (hijo.HasChildNodes)
                {

                    XmlNode localizadoHijo = GetNodoPorContenido(hijo, tag, contenidoBuscar);
                    if (localizadoHijo != null)
                    {
                        return localizadoHijo;
                    }
                }
                if (tag == null || tag == hijo.Name)
                {
                    if (hijo.InnerText == contenidoBuscar)
                    {
                        return hijo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the attribute only when it is missing or empty, since GetValorAtributo treats an
        /// empty value as absent; an existing non-empty value is kept. If the node is absent, it is
        /// first created under the configuration node named in the settings.
        /// </summary>
        public static void GuardaRepositorioValorPorDefecto(string nombreNodo, string nombreAtributo, string valorAtributo)
        {
            XmlNode nodoPadre = GetPrimerNodo(nombreNodo);
            if (nodoPadre == null)
            {
                // The repository is reloaded before adding the node, so the new element is
                // attached to the current file content.
                CargaRepositorio(true);
                nodoPadre = GetPrimerNodo(Properties.Settings.Default.ASPropiedadesAplicacionPathConfiguracionTag);
                if (nodoPadre != null)
                {
                    nodoPadre = AñadeHijo(nodoPadre, nombreNodo);
                    // This save is needed before the attribute write below, because that write
                    // reloads the file and would otherwise discard the new element.
                    GuardaRepositorio();
                }
            }
            if (GetValorAtributo(nodoPadre, nombreAtributo) == null)
            {
                GuardaRepositorio(nodoPadre, nombreAtributo, valorAtributo);
            }
        }
        /// <summary>
        /// Same as the method above, except the attribute is always written, replacing any current
        /// value.
        /// </summary>
        public static void GuardaRepositorioPorTag(string nombreNodo, string nombreAtributo, string valorAtributo)
        {
            XmlNode nodoPadre = GetPrimerNodo(nombreNodo);
            if (nodoPadre == null)
            {
                CargaRepositorio(true);
                nodoPadre = GetPrimerNodo(Properties.Settings.Default.ASPropiedadesAplicacionPathConfiguracionTag);
                if (nodoPadre != null)
                {
                    nodoPadre = AñadeHijo(nodoPadre, nombreNodo);
                    GuardaRepositorio();
                }
            }
            GuardaRepositorio(nodoPadre, nombreAtributo, valorAtributo);
        }

        /// <summary>
        /// The node is turned into an indexed XPath before the write reloads the repository,
        /// because after the reload the passed node no longer belongs to the document. The path
        /// comes from the node's position, so the node must sit in a tree shaped like the file on
        /// disk.
        /// </summary>
        public static void GuardaRepositorio(XmlNode nodo, string nombreAtributoCambio, string valorAtributoCambio)
        {
            GuardaRepositorio(GetXPath(nodo), new string[] { nombreAtributoCambio }, new string[] { valorAtributoCambio });
        }
        public static void GuardaRepositorio(XmlNode nodo, string[] nombresAtributoCambio, string[] valoresAtributoCambio)
        {
            GuardaRepositorio(GetXPath(nodo), nombresAtributoCambio, valoresAtributoCambio);
        }
        public static void GuardaRepositorio(string xPathNodo, string nombreAtributoCambio, string valorAtributoCambio)
        {
            GuardaRepositorio(xPathNodo, new string[] { nombreAtributoCambio }, new string[] { valorAtributoCambio });
        }
        /// <summary>
        /// Reloads the repository under the document lock, finds the node by XPath, sets each named
        /// attribute, creating it when absent, and saves. The reload discards unsaved changes made
        /// to the shared document elsewhere. Names and values are parallel arrays. A null or empty
        /// path (a null node) or a node not found only logs an error naming the first attribute.
        /// </summary>
        public static void GuardaRepositorio(string xPathNodo, string[] nombresAtributoCambio, string[] valoresAtributoCambio)
        {
            if (xPathNodo != null && xPathNodo != string.Empty)
            {
                lock (xmlPropiedadesAplicación)
                {
                    CargaRepositorio(true);

                    XmlNode nodo = xmlPropiedadesAplicación.SelectSingleNode(xPathNodo);
                    if (nodo != null)
                    {
                        for (int i = 0; i < nombresAtributoCambio.Length; i++)
                        {
                            if (nodo.Attributes[nombresAtributoCambio[i]] != null)
                            {
                                nodo.Attributes[nombresAtributoCambio[i]].Value = valoresAtributoCambio[i];
                            }
                            else
                            {
                                XmlAttribute nuevoAtributo = nodo.OwnerDocument.CreateAttribute(nombresAtributoCambio[i]);
                                nuevoAtributo.Value = valoresAtributoCambio[i];
                                nodo.Attributes.Append(nuevoAtributo);
                            }
                        }
                        GuardaRepositorio();
                        // Returning here skips the error log below, which is reached only when the
                        // node could not be written.
                        return;
                    }
                }
            }
            Log.Error("No existe la el parámetro \"" + nombresAtributoCambio[0] + "\", no es posible grabarla en el repositorio", false);
        }

        public static XmlNode GuardaRepositorio(XmlNode nodoPadre, string tagNuevoNodo, string arrNombreAtributo, string arrValorAtributo)
        {
            return GuardaRepositorio(nodoPadre, tagNuevoNodo, new string[] { arrNombreAtributo }, new string[] { arrValorAtributo });
        }
        /// <summary>
        /// Adds a child element under the repository node at the same position as nodoPadre: the
        /// parent is located by XPath after a reload, the child is added with AñadeHijo and the
        /// file is saved. Returns the new node, which belongs to the reloaded document, or null
        /// after logging when the parent has no path or is not found.
        /// </summary>
        public static XmlNode GuardaRepositorio(XmlNode nodoPadre, string tagNuevoNodo, string[] arrNombreAtributos, string[] arrValorAtributos)
        {
            lock (xmlPropiedadesAplicación)
            {
                CargaRepositorio(true);

                string xpathPadre = GetXPath(nodoPadre);
                if (xpathPadre != null && xpathPadre != string.Empty)
                {

                    XmlNode nodoTemp = xmlPropiedadesAplicación.SelectSingleNode(xpathPadre);
                    if (nodoTemp != null)
                    {
                        XmlNode nuevo = AñadeHijo(nodoTemp, tagNuevoNodo, arrNombreAtributos, arrValorAtributos);
                        GuardaRepositorio();
                        return nuevo;
                    }
                }
                Log.Error("No existe la el parámetro \"" + tagNuevoNodo + "\", no es posible grabarla en el repositorio", false);
            }
            return null;
        }

        /// <summary>
        /// Devuelve la ruta relativa de un nodo
        /// </summary>
        /// <param name="node">Nodo a extraer su ruta relativa</param>
        /// <returns>Ruta del nodo</returns>
        public static string GetXPath(XmlNode node)
        {
            // Builds an absolute path from the node up to the document, each element as
            // name[ordinal] with a 1-based ordinal among same-name siblings, and an attribute as
            // @name. Example: for a root R with children A, B, A, the third child gives
            // "/R[1]/A[2]". A null node gives an empty string; text, comment and other node kinds
            // throw.
            StringBuilder sb = new StringBuilder();
            while (node != null && node.NodeType != XmlNodeType.Document)
            {
                switch (node.NodeType)
                {
                    case XmlNodeType.Element:
                        int ordinal = CalcOrdinal((XmlElement)node);
                        sb.Insert(0, "/" + node.Name + "[" + ordinal.ToString() + "]");
                        node = node.ParentNode;
                        break;
                    case XmlNodeType.Attribute:
                        sb.Insert(0, "/@" + node.Name);
                        // Attributes have no ParentNode, so the walk continues from the owning
                        // element.
                        node = ((XmlAttribute)node).OwnerElement;
                        break;
                    default:
                        throw new ArgumentException("Only elements and attributes are supported");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts same-name element siblings up to and including the element, starting at 1; an
        /// element whose parent is the document or nothing always gets 1, since a document has a
        /// single root.
        /// </summary>
        static int CalcOrdinal(XmlElement element)
        {
            XmlNode parent = element.ParentNode;
            if (parent == null || parent.NodeType == XmlNodeType.Document)
            {
                return 1;
            }
            XmlElement parentElement = (XmlElement)parent;
            int n = 1;
            foreach (XmlNode sibling in parentElement.ChildNodes)
            {
                if (sibling is XmlElement &&
                    sibling.Name == element.Name)
                {
                    if (sibling == element)
                    {
                        return n;
                    }
                    n++;
                }
            }
            throw new ArgumentException("Element not in parent's ChildNodes?");
        }

        /// <summary>
        /// Busca un valor de atributo obligatorio, si no lo encuentra refleja el error
        /// </summary>
        /// <param name="nodo">Nodo a buscar</param>
        /// <param name="nombreAtributo">Nombre del atributo del nodo</param>
        /// <returns>Valor devuelto, si no lo encuentra error</returns>
        public static string GetValorAtributoObligatorio(string nombreNodo, string nombreAtributo, string valorPorDefecto)
        {
            // The node used is the first element with that name anywhere in the repository.
            return GetValorAtributoObligatorio(GetPrimerNodo(nombreNodo), nombreAtributo, valorPorDefecto);
        }

        /// <summary>
        /// Busca un valor de atributo obligatorio, si no lo encuentra refleja el error
        /// </summary>
        /// <param name="nodo">Nodo a buscar</param>
        /// <param name="nombreAtributo">Nombre del atributo del nodo</param>
        /// <returns>Valor devuelto, si no lo encuentra error</returns>
        public static string GetValorAtributoObligatorio(XmlNode nodo, string nombreAtributo, string valorPorDefecto)
        {
            // An empty value counts as missing. With a default, the value is written to the
            // repository file and returned; without one, an error is logged and null is returned.
            // The write reloads the repository, so the passed node is no longer part of the shared
            // document afterwards.
            string valorAtributoDevuelto = GetValorAtributo(nodo, nombreAtributo, null, false);
            if (valorAtributoDevuelto == null)
            {
                if (valorPorDefecto != null)
                {
                    GuardaRepositorio(nodo, nombreAtributo, valorPorDefecto);
                    valorAtributoDevuelto = valorPorDefecto;
                }
                else
                {
                    Log.Error(string.Format("No existe el atributo \"{0}\" obligatorio en el nodo: \"{1}\"", nombreAtributo, nodo?.Name), false);
                }
            }
            return valorAtributoDevuelto;
        }

        /// <summary>
        /// Busca un nombre de atributo del nodo en su nodo padre
        /// </summary>
        /// <param name="nodo">Nodo a buscar</param>
        /// <param name="nombreAtributo">Nombre del atributo del nodo</param>
        /// <returns>Valor devuelto, si no lo encuentra en blanco</returns>
        public static string GetValorAtributo(XmlNode nodo, string nombreAtributo)
        {
            // Looks only at the node itself and returns null when the attribute is missing or
            // empty.
            return GetValorAtributo(nodo, nombreAtributo, null, false);
        }

        /// <summary>
        /// Busca un nombre de atributo del nodo en su nodo padre
        /// </summary>
        /// <param name="nodo">Nodo a buscar</param>
        /// <param name="nombreAtributo">Nombre del atributo del nodo</param>
        /// <param name="valorPorDefecto">Valor por defecto si no se encuentra el valor del atributo</param>
        /// <returns>Valor devuelto, si no lo encuentra el parámetro entrante</returns>
        public static string GetValorAtributo(XmlNode nodo, string nombreAtributo, string valorPorDefecto)
        {
            return GetValorAtributo(nodo, nombreAtributo, valorPorDefecto, false);
        }

        /// <summary>
        /// Busca un valor de atributo
        /// </summary>
        /// <param name="nodo">Nodo a buscar</param>
        /// <param name="nombreAtributo">Nombre del atributo del nodo</param>
        /// <param name="buscaEnHijos">True: busca en los hijos. False: no busca en los hijos</param>
        /// <returns>Valor devuelto, si no lo encuentra en blanco</returns>
        public static string GetValorAtributo(XmlNode nodo, string nombreAtributo, bool buscaEnHijos)
        {
            return GetValorAtributo(nodo, nombreAtributo, null, buscaEnHijos);
        }

        /// <summary>
        /// Busca un valor de atributo en el XML del padre o de sus hijos, o si no lo encuentra devuelve el valor del parámetro
        /// </summary>
        /// <param name="nodo">Nodo a buscar</param>
        /// <param name="nombreAtributo">Nombre del atributo del nodo</param>
        /// <param name="valorPorDefecto">Valor por defecto si no se encuentra el valor del atributo</param>
        /// <param name="buscarEnHijos">True: busca en los hijos. False: no busca en los hijos</param>
        /// <returns>Valor devuelto, si no lo encuentra el valor por defecto</returns>
        public static string GetValorAtributo(XmlNode nodo, string nombreAtributo, string valorPorDefecto, bool buscarEnHijos, bool mostrarError = false)
        {
            // A null node returns the default. An attribute with an empty value is treated as
            // missing, so the default or the child search applies.
            if (nodo != null)
            {
                if (nodo.Attributes != null && nodo.Attributes[nombreAtributo] != null && nodo.Attributes[nombreAtributo].Value != string.Empty)
                {
                    return nodo.Attributes[nombreAtributo].Value;
                }
                else
                {
                    if (buscarEnHijos && nodo.HasChildNodes)
                    {
                        // Children are searched depth-first in document order, and a result is
                        // taken only when it differs from the default. So a descendant whose real
                        // value equals the default is passed over: with default "0", a child with
                        // value "0" does not stop the search.
                        foreach (XmlNode hijo in nodo.ChildNodes)
                        {
                            string tempValor = GetValorAtributo(hijo, nombreAtributo, valorPorDefecto, buscarEnHijos, false);
                            if (tempValor != valorPorDefecto)
                            {
                                return tempValor;
                            }
                        }
                    }
                }
                // The recursive calls pass false, so at most the outermost call logs, and only
                // when nothing was found.
                if (mostrarError)
                {
                    Log.Error("No existe el atributo \"" + nombreAtributo + "\" en el nodo = \"" + nodo.Name + "\"", true);
                }
            }
            return valorPorDefecto;
        }

        /// <summary>
        /// Se localiza el nodo por su atributo y valor y se devuelve el atributo
        /// </summary>
        /// <returns>String</returns>
        public static string GetValorAtributo(XmlNode nodo, string nombreAtributo, string nombreAtributoBuscar, string ValorAtributoBuscar)
        {
            // Finds the first direct child whose attribute nombreAtributoBuscar equals
            // ValorAtributoBuscar and returns its nombreAtributo value; null when no child matches
            // or that value is missing or empty.
            string valorAtributoLocalizado = null;
            XmlNode nodoTemp = GetNodoPorAtributo(nodo, nombreAtributoBuscar, ValorAtributoBuscar);
            if (nodoTemp != null)
            {
                valorAtributoLocalizado = GetValorAtributo(nodoTemp, nombreAtributo);
            }
            return valorAtributoLocalizado;
        }

        /// <summary>
        /// Uses the shared repository, loading it on first use.
        /// </summary>
        public static string GetValorNodo(string tag, string valorPorDefecto = null)
        {
            return GetValorNodo(xmlRepositorio, tag, valorPorDefecto);
        }
        public static string GetValorNodo(XmlDocument doc, string tag, string valorPorDefecto = null)
        {
            // GetElementsByTagName finds the first element with that name at any depth in document
            // order.
            XmlNodeList nodos = doc.GetElementsByTagName(tag);
            if (nodos.Count > 0)
            {
                return GetValorNodo(nodos[0], valorPorDefecto);
            }
            else
            {
                return valorPorDefecto;
            }
        }


        /// <summary>
        /// The document's last child is used as the starting element, which is the root element
        /// when nothing follows it; an empty document gives null.
        /// </summary>
        public static string GetValorNodoPorTags(XmlDocument doc, params string[] tags)
        {
            if (doc.HasChildNodes)
            {
                return GetValorNodoPorTags(doc.LastChild, tags);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The first tag is searched at any depth below the node; each following tag selects a
        /// direct child of the previous match. Example: tags ["A","B","C"] read the text of C under
        /// B under the first A found anywhere below. The node must be an element, as it is cast to
        /// XmlElement.
        /// </summary>
        public static string GetValorNodoPorTags(XmlNode nodo, params string[] tags)
        {
            XmlNodeList nodosHijo = ((XmlElement)nodo).GetElementsByTagName(tags[0]);
            if (nodosHijo.Count > 0)
            {
                XmlNode nodoTemp = nodosHijo[0];
                for (int i = 1; i < tags.Length; i++)
                {
                    if (nodoTemp == null)
                    {
                        break;
                    }
                    nodoTemp = nodoTemp[tags[i]];
                }
                if (nodoTemp != null)
                {
                    return GetValorNodo(nodoTemp);
                }
            }
            return null;
        }

        public static string GetValorNodo(XmlNode nodoPadre, string tag, string valorPorDefecto = null)
        {
            if (nodoPadre != null)
            {
                // The indexer picks the first direct child element with that name; when none
                // exists, the null node leads to the default.
                return GetValorNodo(nodoPadre[tag], valorPorDefecto);
            }
            else
            {
                return valorPorDefecto;
            }
        }

        /// <summary>
        /// Only the first node of the list is read.
        /// </summary>
        public static string GetValorNodo(XmlNodeList nodos, string valorPorDefecto = null)
        {
            if (nodos != null && nodos.Count > 0)
            {
                return GetValorNodo(nodos[0], valorPorDefecto);
            }
            else
            {
                return valorPorDefecto;
            }
        }

        public static string GetValorNodo(XmlNode nodo, string valorPorDefecto = null)
        {
            // InnerText joins the text of all descendants, so a node with child elements returns
            // their combined text; empty text gives the default.
            if (nodo != null && nodo.InnerText != string.Empty)
            {
                return nodo.InnerText;
            }
            else
            {
                return valorPorDefecto;
            }
        }
        /// <summary>
        /// Transforma un datatable de 2n posiciones en un árbol XML, siendo los nodos de las columnas n par, y los elementos las n+1
        /// </summary>
        /// <param name="tabla">Datatable a recorrer</param>
        /// <param name="buscarPadre">Si no encuentra el padre del nodo, busca hacia atrás en la lista de nodos de las columnas n par y lo localiza</param>
        /// <param name="uneKeys">Permite repetir los keys de los nodos con la key de sus padres separados por puntos</param>
        /// <returns>Árbol del datatable parámetro en XML</returns>
        public static XmlDocument TransformaTablaEnArbol(DataTable tabla, bool buscarPadre, bool uneKeys)
        {
            // Builds a tree from a table whose columns come in key and title pairs, one pair per
            // level, optionally followed by one extra column whose text is appended to the node
            // placed last. Rows are read through the table's default view, so its sort and filter
            // decide order and content. Every node is an element with level, key and title
            // attributes under a root named by the settings, and position is tracked by the
            // current grouping node and level, reset after each row.
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode nodoPadre = xmlDoc.CreateNode(XmlNodeType.Element, Properties.Settings.Default.ASPropiedadesAplicacionRaiz, null);
            string ultimoFila = string.Empty;
            #region Crea el tag de filas leídas
            // Concatenates the column names two by two, title then key, each followed by the
            // separator setting; for columns K0, T0, K1, T1 this gives T0, K0, T1, K1, each with
            // the separator after it.
            for (int col = 1; col < tabla.Columns.Count; col = col + 2)
            {
                ultimoFila += tabla.Columns[col].ColumnName + Properties.Settings.Default.TAsArbolSeparadorXML + tabla.Columns[col - 1].ColumnName + Properties.Settings.Default.TAsArbolSeparadorXML;
            }
            #endregion
            // nivelTemp is the level of the next node to place; nodoAgrupadorTemp is the node to
            // compare against or attach to, null only before the first row.
            int nivelTemp = 1;
            XmlNode nodoAgrupadorTemp = null;
            foreach (DataRowView row in tabla.DefaultView)
            {
                // Tells whether this row has already created a node, or reused one without
                // children, so the next new node goes under that node rather than beside the one
                // last compared.
                bool añadeNodoAgrupador = false;

                for (int col = 0; col < tabla.Columns.Count; col = col + 2)
                {
                    // Si no hay datos no hace nada
                    if (!(row[col] is DBNull))
                    {
                        // A pair exists only when a title column follows the key; an odd last
                        // column takes the else branch as plain text.
                        if (col < tabla.Columns.Count - 1)
                        {
                            bool reutilizado = false;
                            if (nodoAgrupadorTemp != null)
                            {
#region Opción A: se consulta el nodo anterior y si el tag y key es igual, en vez de crear uno nuevo, lo añade en el mismo nivel de la rama
                                // Without buscarPadre, the cell is compared with the current
                                // node's key; object.Equals matches only when the cell holds a
                                // string equal to the attribute value. On a match the node is
                                // reused and its last child becomes the candidate for the next
                                // level; a node without children stays the current node, as the
                                // parent of the next level, as after a creation.
                                if (!buscarPadre && object.Equals(nodoAgrupadorTemp.Attributes[Properties.Settings.Default.TAsArbolNodoKeyTag].Value, row[col]))
                                {
                                    if (nodoAgrupadorTemp.HasChildNodes)
                                    {
                                        nodoAgrupadorTemp = nodoAgrupadorTemp.LastChild;
                                    }
                                    else
                                    {
                                        añadeNodoAgrupador = true;
                                    }
                                    reutilizado = true;
                                }
#endregion
#region Opción B: busca hacia atrás en la rama el nodo padre con el key coincidente por su tag y key
                                else if (buscarPadre)
                                {
                                    // With buscarPadre, the whole tree is searched for a node
                                    // whose key compares true with the cell under TerminaPor, and
                                    // that node becomes the grouping node for this level.
                                    XmlNode padreRaiz = GetNodoPorAtributo(nodoPadre, Properties.Settings.Default.TAsArbolNodoKeyTag, row[col].ToString(), Test.TipoComparacion.TerminaPor, true);
                                    if (padreRaiz != null)
                                    {
                                        int nuevoNivelTemp = int.Parse(padreRaiz.Attributes[Properties.Settings.Default.TAsArbolNodoNivelTag].Value);
                                        // Si el nodo localizado es de nivel 1 la rama no está conectada con sus nodos previos en el XML, por tanto se reconecta
                                        if (nuevoNivelTemp == 1 && nivelTemp > 1)
                                        {
                                            // A match found at level 1 while the row is deeper is
                                            // moved: removed from the top level, cloned deeply,
                                            // given the current level and a new key, and appended
                                            // under the current grouping node, with its
                                            // descendants renumbered by ReemplaKeyNivelEnHijos.
                                            padreRaiz.ParentNode.RemoveChild(padreRaiz);
                                            padreRaiz = padreRaiz.Clone();
                                            padreRaiz.Attributes[Properties.Settings.Default.TAsArbolNodoNivelTag].Value = nivelTemp.ToString();
                                            if (uneKeys)
                                            {
                                                padreRaiz.Attributes[Properties.Settings.Default.TAsArbolNodoKeyTag].Value = nodoAgrupadorTemp.Attributes[Properties.Settings.Default.TAsArbolNodoKeyTag].Value + Properties.Settings.Default.TAsArbolKeyConcatenaPuntos + row[col].ToString();
                                            }
                                            else
                                            {
                                                padreRaiz.Attributes[Properties.Settings.Default.TAsArbolNodoKeyTag].Value = row[col].ToString();
                                            }
                                            if (padreRaiz.HasChildNodes)
                                            {
                                                ReemplaKeyNivelEnHijos(padreRaiz, uneKeys);
                                            }
                                            nodoAgrupadorTemp.AppendChild(padreRaiz);
                                        }
                                        nivelTemp = nuevoNivelTemp;
                                        nodoAgrupadorTemp = padreRaiz;
                                        reutilizado = true;
                                    }

                                }
#endregion
                            }
                            // Existía un nodo agrupador coincidente en algún lugar de la cadena que se reutiliza, si no se crea uno nuevo
                            if (!reutilizado)
                            {
                                string uneKey = string.Empty;
                                // At level 1, new nodes hang directly from the root.
                                if (nivelTemp == 1)
                                {
                                    nodoAgrupadorTemp = nodoPadre;
                                }
                                else
                                {
                                    // If this row has created nothing yet, the current node is the
                                    // last node of this level that was compared, so its parent is
                                    // where the new sibling goes; after a creation, the current
                                    // node is itself the parent.
                                    if (!añadeNodoAgrupador)
                                    {
                                        nodoAgrupadorTemp = nodoAgrupadorTemp.ParentNode;
                                    }
                                    // With uneKeys the new key is prefixed with the parent's key
                                    // and the separator; nodes directly under the root keep the
                                    // bare cell value.
                                    if (uneKeys && nodoAgrupadorTemp != nodoPadre)
                                    {
                                        uneKey = nodoAgrupadorTemp.Attributes[Properties.Settings.Default.TAsArbolNodoKeyTag].Value + Properties.Settings.Default.TAsArbolKeyConcatenaPuntos;
                                    }
                                }

                                // Trace with columns K1, T1, K2, T2 and both flags false: the row
                                // (A, Alpha, B, Beta) creates A at level 1 with child B at level
                                // 2; the next row (A, Alpha, C, Gamma) matches A, takes B as
                                // candidate, fails on C and adds C under A beside B.
                                nodoAgrupadorTemp = AñadeHijo(nodoAgrupadorTemp, Properties.Settings.Default.TAsArbolNodoNodoTag,
                                                         new string[] {  Properties.Settings.Default.TAsArbolNodoNivelTag, 
                                                                         Properties.Settings.Default.TAsArbolNodoKeyTag, 
                                                                         Properties.Settings.Default.TAsArbolNodoTituloTag }, 
                                                         new string[] {  
                                                                         nivelTemp.ToString(), 
                                                                         uneKey + row[col].ToString(), 
                                                                         row[col + 1].ToString() });
                                añadeNodoAgrupador = true;
                            }
                            // Nodes created here are always elements, so the level goes up; a
                            // non-element node, reachable through a reused node's last child,
                            // instead receives the value of the next key column as extra text and
                            // ends the row.
                            if (nodoAgrupadorTemp.NodeType == XmlNodeType.Element)
                            {
                                nivelTemp += 1;
                            }
                            else 
                            {
                                if (!(row[col + 2] is DBNull))
                                {
                                    nodoAgrupadorTemp.InnerText = nodoAgrupadorTemp.InnerText + System.Environment.NewLine + row[col + 2].ToString();
                                    break;
                                }
                            }
                        }
                        else
                        {
                            if (!(row[col] is DBNull))
                            {
                                // The trailing single column's value is appended to the text of
                                // the node placed last in this row.
                                nodoAgrupadorTemp.InnerText += row[col].ToString();
                            }
                        }
                    }
                }
                // Each row restarts its comparison at the last top-level node and at level 1, so
                // consecutive rows sharing leading keys reuse the same branch.
                nodoAgrupadorTemp = nodoPadre.LastChild;
                nivelTemp = 1;
            }
            // The root is attached only after all rows are processed, so the searches above run on
            // a tree that is not yet part of xmlDoc's children.
            xmlDoc.AppendChild(nodoPadre);
            return xmlDoc;
        }

        /// <summary>
        /// Renumbers all descendants of a node after it moved: each child gets its parent's level
        /// plus one and, with uneKeys, a key made of the parent's full key, the separator and the
        /// part of the child's current key after the last separator. Example, with a single dot as
        /// separator: parent key "X.Y" and child key "Q.R" give "X.Y.R". Recursion makes the whole
        /// subtree follow.
        /// </summary>
        public static void ReemplaKeyNivelEnHijos(XmlNode nodoPadre, bool uneKeys)
        {
            int nivelTemp = int.Parse(nodoPadre.Attributes[Properties.Settings.Default.TAsArbolNodoNivelTag].Value);

            string keyCompleto = nodoPadre.Attributes[Properties.Settings.Default.TAsArbolNodoKeyTag].Value;

            foreach (XmlNode hijo in nodoPadre.ChildNodes)
            {
                hijo.Attributes[Properties.Settings.Default.TAsArbolNodoNivelTag].Value = (nivelTemp + 1).ToString();
                if (uneKeys)
                {
                    string valorActualKey = hijo.Attributes[Properties.Settings.Default.TAsArbolNodoKeyTag].Value;
                    int posicionLastSeparadorPuntos = valorActualKey.LastIndexOf(Properties.Settings.Default.TAsArbolKeyConcatenaPuntos);
                    if (posicionLastSeparadorPuntos != -1)
                    {
                        valorActualKey = valorActualKey.Substring(posicionLastSeparadorPuntos + 1);
                    }
                    hijo.Attributes[Properties.Settings.Default.TAsArbolNodoKeyTag].Value = keyCompleto + Properties.Settings.Default.TAsArbolKeyConcatenaPuntos + valorActualKey;
                }

                if (hijo.HasChildNodes)
                {
                    ReemplaKeyNivelEnHijos(hijo, uneKeys);
                }
                
            }
        }

        /// <summary>
        /// Transforma un texto plano en un texto para el formato XML
        /// </summary>
        /// <param name="texto">Texto de entrada</param>
        /// <returns>Texto decorado en XML</returns>
        public static string XMLEncode(string texto)
        {
            // Null or empty text is returned unchanged. WebUtility.HtmlEncode escapes markup
            // characters such as ampersand and angle brackets, then characters rejected by
            // XmlConvert.IsXmlChar are dropped, including most control characters and, since
            // surrogate halves are checked one by one, characters outside the Basic Multilingual
            // Plane; tab, line feed and carriage return are kept.
            if (!string.IsNullOrEmpty(texto))
            {
                // cambia los caracteres html para el xml
                texto = WebUtility.HtmlEncode(texto);

                //quita los retornos de carro y otros caracteres inválidos
                texto = new string(texto.Where(a => XmlConvert.IsXmlChar(a)).ToArray());
            }
            return texto;
        }


        /// <summary>
        /// Devuelve la información de un nodo en caso de que lo encuentre. Si no lo encuentra, el nodo será null
        /// </summary>
        /// <param name="nodoPadre">nodo padre</param>
        /// <param name="path">nombre del nodo a busvar</param>
        /// <param name="manager">Manager de namespaces que busca la información</param>
        /// <returns>Nodo localizado</returns>
        public static XmlNode GetNodo(XmlNode nodoPadre, string path, System.Xml.XmlNamespaceManager manager = null)
        {
            // A null parent gives null. The path is an XPath expression relative to nodoPadre; the
            // namespace manager is needed when it uses prefixes, and an invalid expression throws.
            if (null == nodoPadre)
            {
                return null;
            }

            XmlNode nodoBuscado = null;

            if (null == manager)
            {
                nodoBuscado = nodoPadre.SelectSingleNode(path);
            }
            else
            {
                nodoBuscado = nodoPadre.SelectSingleNode(path, manager);
            }

            return nodoBuscado;
        }


        /// <summary>
        /// Retorna el inner text del nodo especificado como parámetro
        /// </summary>
        /// <param name="nodoPadre">nodo pardre</param>
        /// <param name="path">nombre del nodo</param>
        /// <param name="manager">Manager de namespaces que busca la información</param>
        /// <returns>Inner Text de un nodo</returns>
        public static string GetInnerNodo(XmlNode nodoPadre, string path, System.Xml.XmlNamespaceManager manager = null)
        {
            // Same lookup as GetNodo, returning the found node's InnerText, which joins all its
            // descendant text, or null when the parent or the node is absent.
            if (null == nodoPadre)
            {
                return null;
            }

            XmlNode nodoBuscado = null;

            if (null == manager)
            {
                nodoBuscado = nodoPadre.SelectSingleNode(path);
            }
            else
            {
                nodoBuscado = nodoPadre.SelectSingleNode(path, manager);
            }

            if (null == nodoBuscado)
            {
                return null;
            }

            return nodoBuscado.InnerText;
        }
    }
}
