/*
 * Checks Rand's ranges: integer Next stays within both inclusive bounds and never repeats its
 * previous value, and Next with decimals stays in range and gives fractions. Named generators hand
 * out each value once per round, and NextSplit picks one item of a separated list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilidades;
using Xunit;

namespace Tests
{
    public class RandTests
    {
        [Fact]
        public void NextNoRepiteElUltimoValor()
        {
            // With only three values and no repeats, each draw must differ from the one before it,
            // over 50 draws.
            int anterior = Rand.Next(1, 3);
            for (int i = 0; i < 50; i++)
            {
                int valor = Rand.Next(1, 3);
                Assert.InRange(valor, 1, 3);
                Assert.NotEqual(anterior, valor);
                anterior = valor;
            }
        }

        [Fact]
        public void NextConDecimalesQuedaEnElRango()
        {
            List<double> valores = Enumerable.Range(0, 50).Select(i => Rand.Next(1.5, 2.5)).ToList();
            Assert.All(valores, v => Assert.InRange(v, 1.5, 2.5));
            // At least one of the 50 values is expected to have a fractional part.
            Assert.Contains(valores, v => v != Math.Floor(v));
        }

        [Fact]
        public void GeneradorConNombreDevuelveCadaValorUnaVezPorRonda()
        {
            // A named generator over 1 to 5 inclusive: five draws make one full round, so they are
            // a permutation of 1..5.
            Rand.Inicializar("RandTests.rango", 1, 5, true);
            List<int> ronda = Enumerable.Range(0, 5).Select(i => Rand.Next("RandTests.rango")).ToList();
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, ronda.OrderBy(x => x));
            // The form with a single count starts at 0, so 3 gives 0, 1 and 2; six draws are two
            // rounds, with each value twice.
            Rand.Inicializar("RandTests.cuenta", 3, true);
            List<int> cuenta = Enumerable.Range(0, 6).Select(i => Rand.Next("RandTests.cuenta")).ToList();
            Assert.All(Enumerable.Range(0, 3), x => Assert.Equal(2, cuenta.Count(y => y == x)));
            // Negative bounds work the same way: -5 to 0 is six values, all drawn in one round.
            Rand.Inicializar("RandTests.negativo", -5, 0, true);
            Assert.Equal(Enumerable.Range(-5, 6), Enumerable.Range(0, 6).Select(i => Rand.Next("RandTests.negativo")).OrderBy(x => x));
        }

        [Fact]
        public void NextElijeUnElemento()
        {
            // The items are separated by semicolons.
            Assert.Contains(Rand.NextSplit<string>("a;b;c"), new[] { "a", "b", "c" });
        }
    }
}
