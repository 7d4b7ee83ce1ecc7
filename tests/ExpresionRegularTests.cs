/*
 * Checks the regular-expression helpers in Utilidades in one test: validating a whole string,
 * taking the first capture group, taking a numbered group, collecting the groups of every match,
 * and reading an integer out of free text.
 */
using System.Collections.Generic;
using Utilidades;
using Xunit;

namespace Tests
{
    public class ExpresionRegularTests
    {
        [Fact]
        public void ExtraeGruposDeLasCoincidencias()
        {
            Assert.True(ExpresionRegular.ValidaCadena(@"^\d+$", "123"));
            Assert.False(ExpresionRegular.ValidaCadena(@"^\d+$", null));
            // The text says "Documento" but the pattern says "documento", so the match has to
            // ignore case, and the first capture group "4567" is returned.
            Assert.Equal("4567", ExpresionRegular.GetResultadoUnico(@"documento\s*(\d+)", "Documento 4567 ok"));
            Assert.Null(ExpresionRegular.GetResultadoUnico(@"documento\s*(\d+)", "nada"));
            // Group 1 is "12", group 2 is the comma and group 3 is "50", the two digits after it.
            Assert.Equal("50", ExpresionRegular.GetResultado(@"(\d+)(\.|,)(\d{2})", 3, "12,50"));
            List<List<string>> todos = ExpresionRegular.GetResultados(@"(\w)=(\d)", "a=1 b=2");
            // Each inner list holds one match's groups without the whole match, so the second
            // match "b=2" gives ["b", "2"].
            Assert.Equal(new[] { "b", "2" }, todos[1]);
            Assert.Equal(42, ExpresionRegular.GetInt("pedido 42"));
            Assert.Equal(int.MinValue, ExpresionRegular.GetInt("sin numero"));
            // 12345678901 does not fit in an int, so it gives the same int.MinValue as text with
            // no number.
            Assert.Equal(int.MinValue, ExpresionRegular.GetInt("cuenta 12345678901"));
        }
    }
}
