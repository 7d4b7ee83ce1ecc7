/*
 * Holds one named value that GetCommand binds to a command through AddWithValue.
 */
namespace Utilidades.ControlConexion
{
    public class ParametroComando
    {
        public string nombre;
        public object valor;
    }
}
