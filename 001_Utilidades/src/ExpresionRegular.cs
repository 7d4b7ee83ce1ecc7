using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Utilidades
{
    public class ExpresionRegular
    {
        /// <summary>
        /// Valida una cadena concreta
        /// </summary>
        /// <param name="expresion"></param>
        /// <param name="valor"></param>
        /// <returns></returns>
        public static bool ValidaCadena(string expresion, object valor)
        {
            if (!Test.IsNull( valor))
            {
                Regex re = new Regex(expresion);
                return re.IsMatch(Conv.Str(valor));
            }
            return false;
        }
        /// <summary>
        /// Obtiene el primer grupo de la primera coincidencia de una expresion regular
        /// El grupo buscado debe ir envuelto de parentesis
        /// Ej => GetResultadoUnico(@"documento\s*nacional\s*(\d+)", texto);
        /// Si no encuentra nada devuelve null
        /// </summary>
        /// <param name="expresion"></param>
        /// <param name="valor"></param>
        /// <param name="opciones"></param>
        /// <returns></returns>
        public static string GetResultadoUnico(string expresion, object valor, RegexOptions opciones = RegexOptions.None)
        {
            List<List<string>> listas = GetResultados(expresion, valor, opciones);
            if (listas != null && listas.Count > 0 && listas[0].Count > 0)
                return listas[0][0];
            return null;
        }
        /// <summary>
        /// Obtiene el grupo con el indice indicado de la primera coincidencia de la expresion regular.
        /// Ej: (\d+)(\.|,)(\d{2}) con indice 3 devuelve los decimales
        /// </summary>
        /// <param name="expresion"></param>
        /// <param name="index"></param>
        /// <param name="valor"></param>
        /// <param name="opciones"></param>
        /// <returns></returns>
        public static string GetResultado(string expresion, int index, object valor, RegexOptions opciones = RegexOptions.None)
        {
            if (!Test.IsNull(valor))
            {
                Regex re = new Regex(expresion, opciones== RegexOptions.None ? RegexOptions.IgnoreCase|RegexOptions.Singleline : opciones);
                Match m = re.Match(Conv.Str(valor));
                if (m.Success)
                {
                    string grupo = m.Result("$" + index);
                    if (grupo != "$" + index)
                        return grupo;
                }
            }
            return null;
        }
        /// <summary>
        /// Le pasas la expresion regular sin parentesis y te muestra el valor de los ($1) que le pongas
        /// Todos los parentesis que quieres que aparezcan en la lista
        /// </summary>
        /// <param name="expresion"></param>
        /// <param name="valor"></param>
        /// <param name="opciones"></param>
        /// <returns></returns>
        public static List<string> GetResultado(string expresion, object valor, RegexOptions opciones = RegexOptions.None)
        {
            List<List<string>> listas = GetResultados(expresion, valor, opciones);
            if (listas != null && listas.Count>0)
                return listas[0];
            return null;
        }
        /// <summary>
        /// Funciona igual que el metodo GetResultado solo que en vez de darte el primer valor te lo da todos que encuentra en el texto
        /// </summary>
        /// <param name="expresion"></param>
        /// <param name="valor"></param>
        /// <param name="opciones"></param>
        /// <returns></returns>
        public static List<List<string>> GetResultados(string expresion, object valor, RegexOptions opciones = RegexOptions.None)
        {
            List<List<string>> resultados = new List<List<string>>();
            if (!Test.IsNull(valor))
            {
                Regex re = new Regex(expresion, opciones== RegexOptions.None ? RegexOptions.IgnoreCase|RegexOptions.Singleline : opciones);
                foreach (Match m in re.Matches(Conv.Str(valor)))
                {
                    if (m.Success)
                    {
                        List<string> grupos = new List<string>();
                        int index = 1;
                        string grupo = null;
                        while ("$" + index.ToString() != (grupo = m.Result("$" + index)))
                        {
                            grupos.Add(grupo);
                            index++;
                        }
                        resultados.Add(grupos);
                    }
                }
            }
            return resultados;
        }

        #region MetodosExpRegularesEspecificas
        public static int GetInt(string cadena, string expresion = null)
        {
            if (expresion == null)
                expresion = @"(\d+)";
            string val = GetResultadoUnico(expresion, cadena);
            int resultado;
            if (val != null && Int32.TryParse(val, out resultado))
                return resultado;
            return int.MinValue;
        }
        #endregion
    }
}
