/*
 * Tests XML's repository file PropiedadesAplicacion.xml in the base directory. It covers loading,
 * reading attributes and saving values, applying an update file with delete, replace and add
 * sections, and switching to another repository file. It also covers helpers that turn a table
 * into a tree, search nodes by attribute and replace text in a file. The static constructor writes
 * the main file before any test runs. The repository is shared state, so
 * RepositorioDeOtroFicheroYNodoAusente loads the main file back in its finally.
 */
using System;
using System.IO;
using System.Xml;
using Utilidades;
using Xunit;

namespace Tests
{
    public class XmlTests
    {
        // XML.cs joins the base directory and the file names as XML.cs does, by concatenation (under
        // the xunit runner the base directory has no trailing separator).
        private static string Ruta(string nombre)
        {
            return AppDomain.CurrentDomain.BaseDirectory + nombre;
        }

        static XmlTests()
        {
            // The repository path is fixed on the first load, so the main file exists before it.
            File.WriteAllText(Ruta("PropiedadesAplicacion.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><PropiedadesAplicacion><Configuracion><Modulo nombre=\"a\" valor=\"1\" /><Viejo /></Configuracion></PropiedadesAplicacion>");
        }

        [Fact]
        public void RepositorioSeLeeEscribeYActualiza()
        {
            // Loads the main file that the static constructor wrote.
            XML.CargaRepositorio(true);
            Assert.Equal("1", XML.GetValorAtributo(XML.GetPrimerNodo("Modulo"), "valor"));
            // The existing tag Modulo gets its value changed, and the new tag Nuevo is added with
            // 3. The default of 4 then leaves Nuevo at 3, because it already has a value, as the
            // read from disk shows.
            XML.GuardaRepositorioPorTag("Modulo", "valor", "2");
            XML.GuardaRepositorioPorTag("Nuevo", "valor", "3");
            XML.GuardaRepositorioValorPorDefecto("Nuevo", "valor", "4");
            // Read straight from disk, to prove that the saves were written to the file.
            XmlDocument enDisco = new XmlDocument();
            enDisco.Load(Ruta("PropiedadesAplicacion.xml"));
            Assert.Equal("2", XML.GetValorAtributo(enDisco.GetElementsByTagName("Modulo")[0], "valor"));
            Assert.Equal("3", XML.GetValorAtributo(enDisco.GetElementsByTagName("Nuevo")[0], "valor"));

            File.WriteAllText(Ruta("PropiedadesAplicacionUpdate.xml"),
                "<PropiedadesAplicacion><Borrar><Configuracion><Viejo /></Configuracion></Borrar>" +
                "<Reemplazar><Configuracion><Modulo nombre=\"a\" valor=\"9\" /></Configuracion></Reemplazar>" +
                "<Añadir><Configuracion><Extra /></Configuracion></Añadir></PropiedadesAplicacion>");
            // Applying the update gives a non-empty result, deletes the update file and leaves a
            // .bak copy of the main file.
            Assert.NotEmpty(XML.RepositorioUpdate());
            Assert.False(File.Exists(Ruta("PropiedadesAplicacionUpdate.xml")));
            Assert.True(File.Exists(Ruta("PropiedadesAplicacion.xml.bak")));
            // Reloaded to see the update: Modulo is replaced with 9, Extra is added and Viejo is
            // gone.
            XML.CargaRepositorio(true);
            Assert.Equal("9", XML.GetValorAtributo(XML.GetPrimerNodo("Modulo"), "valor"));
            Assert.NotNull(XML.GetPrimerNodo("Extra"));
            Assert.Null(XML.GetPrimerNodo("Viejo"));
            // Exactly one Modulo remains, so the replace section swapped the node instead of
            // adding a second one.
            Assert.Single(XML.GetNodosPorTag("Modulo", "Configuracion"));

            // An update with only an add section adds without the other two sections.
            File.WriteAllText(Ruta("PropiedadesAplicacionUpdate.xml"),
                "<PropiedadesAplicacion><Añadir><Configuracion><Solo /></Configuracion></Añadir></PropiedadesAplicacion>");
            Assert.NotEmpty(XML.RepositorioUpdate());
            XML.CargaRepositorio(true);
            Assert.NotNull(XML.GetPrimerNodo("Solo"));
        }

        [Fact]
        public void RepositorioDeOtroFicheroYNodoAusente()
        {
            string otro = Path.Combine(Path.GetTempPath(), "repositorio_" + Guid.NewGuid() + ".xml");
            File.WriteAllText(otro, "<?xml version=\"1.0\"?><PropiedadesAplicacion><Configuracion><Otro valor=\"5\" /></Configuracion></PropiedadesAplicacion>");
            try
            {
                // CargaRepositorio with a path returns the loaded document and also makes it the
                // repository that GetPrimerNodo searches.
                Assert.Equal("5", XML.GetValorAtributo(XML.CargaRepositorio(otro).GetElementsByTagName("Otro")[0], "valor"));
                Assert.Equal("5", XML.GetValorAtributo(XML.GetPrimerNodo("Otro"), "valor"));
            }
            finally
            {
                // The main file is loaded back, so later tests see the main repository again.
                XML.CargaRepositorio(Ruta("PropiedadesAplicacion.xml"));
                File.Delete(otro);
            }
            // A mandatory attribute of a missing node logs its error and gives the default, or null.
            Assert.Null(XML.GetValorAtributoObligatorio("NoExiste", "valor", null));
            Assert.Equal("7", XML.GetValorAtributoObligatorio("NoExiste", "valor", "7"));
        }

        [Fact]
        public void TablaConFilasRepetidasEnArbol()
        {
            System.Data.DataTable tabla = new System.Data.DataTable();
            foreach (string columna in new[] { "K1", "T1", "K2", "T2", "K3", "T3" })
            {
                tabla.Columns.Add(columna);
            }
            // The key and title columns come in pairs, one pair per level. The two identical rows
            // merge, and their null third pair adds no level-3 node.
            tabla.Rows.Add("A", "Alfa", "B", "Beta", null, null);
            tabla.Rows.Add("A", "Alfa", "B", "Beta", null, null);
            tabla.Rows.Add("A", "Alfa", "B", "Beta", "C", "Gamma");
            XmlElement raiz = XML.TransformaTablaEnArbol(tabla, false, false).DocumentElement;
            // The three rows give a single chain A > B > C, with a nivel attribute counting from
            // 1.
            Assert.Equal("<Nodo nivel=\"1\" key=\"A\" titulo=\"Alfa\"><Nodo nivel=\"2\" key=\"B\" titulo=\"Beta\"><Nodo nivel=\"3\" key=\"C\" titulo=\"Gamma\" /></Nodo></Nodo>", raiz.InnerXml);
        }

        [Fact]
        public void BusquedasPorAtributoSaltanLosNodosDeTexto()
        {
            XmlDocument doc = new XmlDocument();
            // The root starts with a text node, which the searches below must step over.
            doc.LoadXml("<r>texto<n a=\"1\">x</n><n a=\"2\"><m a=\"3\" /></n></r>");
            XmlNode raiz = doc.DocumentElement;
            Assert.Single(XML.GetNodosPorAtributo(raiz, "a", "1"));
            // m is a grandchild of the root, so the true argument makes the search go below the
            // direct children.
            Assert.Equal("3", XML.GetNodoPorAtributo(raiz, "a", "3", Test.TipoComparacion.Igual, true).Attributes["a"].Value);
            // Values come in document order, including the nested m.
            Assert.Equal(new[] { "1", "2", "3" }, XML.GetListValoresAtributo(raiz, "a", false));
            // The root itself has no attribute a, yet 1 comes back with true: the value of the
            // first n.
            Assert.Equal("1", XML.GetValorAtributo(raiz, "a", true));
        }

        [Fact]
        public void ReemplazaTextoQueContieneLoBuscado()
        {
            string fichero = Path.Combine(Path.GetTempPath(), "reemplaza_" + Guid.NewGuid() + ".xml");
            File.WriteAllText(fichero, "<r><n a=\"a\">a</n></r>");
            // Both the attribute and the text contain "a", and both become "aa".
            Assert.True(XML.ReemplazaEnXML(fichero, new[] { "a" }, new[] { "aa" }, true));
            XmlDocument doc = new XmlDocument();
            doc.Load(fichero);
            File.Delete(fichero);
            Assert.Equal("<r><n a=\"aa\">aa</n></r>", doc.DocumentElement.OuterXml);
        }
    }
}
