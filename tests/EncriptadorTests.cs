/*
 * Encrypts a text with accented characters under a key and checks that the result differs from the
 * text and decrypts back to it.
 */
using Utilidades;
using Xunit;

namespace Tests
{
    public class EncriptadorTests
    {
        [Fact]
        public void EncriptarYDesencriptarDevuelveElTexto()
        {
            string cifrado = Encriptador.Encriptar("clave", "texto de prueba ñ");
            Assert.NotEqual("texto de prueba ñ", cifrado);
            Assert.Equal("texto de prueba ñ", Encriptador.Desencriptar("clave", cifrado));
        }
    }
}
