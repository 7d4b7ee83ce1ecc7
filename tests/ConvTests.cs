/*
 * Pins down Conv's conversion, text, date and hash helpers, plus Files.GetMD5Hash, with fixed
 * inputs and their expected outputs. For most conversions shown, an input that is null, DBNull or
 * not convertible gives the supplied fallback, or int.MinValue for an int with no fallback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Utilidades;
using Xunit;

namespace Tests
{
    public class ConvTests
    {
        [Fact]
        public void ConversionesUsanSuAlternativa()
        {
            Assert.Equal(5.5, Conv.Num(5.5m));
            Assert.Equal(-1, Conv.Num(null, -1));
            Assert.Equal(7, Conv.Int(7L));
            // With no fallback, DBNull gives int.MinValue, the same marker that Conv.Null treats
            // as empty below.
            Assert.Equal(int.MinValue, Conv.Int(DBNull.Value));
            // An object with no numeric value gives the fallback, 3.
            Assert.Equal(3, Conv.Int(new object(), 3));
            Assert.True(Conv.Bool(true));
            // Any nonzero number counts as true: 2 gives true and 0 gives false.
            Assert.True(Conv.Bool(2));
            Assert.False(Conv.Bool(0));
            Assert.True(Conv.Bool(null, true));
            DateTime fecha = new DateTime(2024, 2, 29, 10, 30, 0);
            Assert.Equal(fecha, Conv.Date(fecha));
            Assert.Equal(DateTime.MinValue, Conv.Date(null));
            Assert.Equal(int.MinValue, Conv.Generic<int>(null));
            Assert.Equal(8, Conv.Generic<int>(DBNull.Value, 8));
            Assert.Equal("12", Conv.Generic<string>(12));
            Assert.Equal(4, Conv.Generic<int?>(4L));
            Assert.Equal("x", Conv.Null<string>(null, "x"));
            // int.MinValue counts as no value, so the fallback 9 comes back.
            Assert.Equal(9, Conv.Null(int.MinValue, 9));
        }

        [Fact]
        public void ConversionesDeTextoYDBNullNoPierdenElValor()
        {
            // With the third argument true, the text -5 gives 0 rather than -5.
            Assert.Equal(0, Conv.Int("-5", int.MinValue, true));
            // 9007199254740993 is 2^53 + 1, which a double cannot hold exactly, so this conversion
            // must not pass through double.
            Assert.Equal(9007199254740993L, Conv.Int64("9007199254740993"));
            // Unlike Generic<int>, a nullable target turns DBNull into null.
            Assert.Null(Conv.Generic<int?>(DBNull.Value));
            Assert.Equal(Conv.SqlTime(null), Conv.SqlTime("no es fecha"));
        }

        [Fact]
        public void GenericConTipoDevuelveElValorConvertido()
        {
            Assert.Equal(12, Conv.Generic(12L, typeof(int)));
            Assert.Equal("3", Conv.Generic(3, typeof(string)));
        }

        [Fact]
        public void TextosSeRecortanDividenYUnen()
        {
            Assert.Equal("a b", Conv.Trim("  a b "));
            Assert.Null(Conv.Trim(null));
            // The result is cut to 5 characters including the suffix: two characters of the text
            // plus three dots.
            Assert.Equal("ab...", Conv.Remove("abcdefgh", 5, "..."));
            // Remove keeps what comes before the separator and Substring what comes after it, both
            // trimmed.
            Assert.Equal("clave", Conv.Remove("clave: valor", ":"));
            Assert.Equal("valor", Conv.Substring("clave: valor", ":"));
            // Items are trimmed and empty ones dropped.
            Assert.Equal(new List<string> { "a", "b", "c" }, Conv.Split(" a, b,,c ", ","));
            // Null and empty items are skipped and the rest trimmed before joining.
            Assert.Equal("a,b", Conv.Join2(",", " a ", null, "", "b"));
            Assert.Equal("a,b", Conv.Join2(",", new string[] { "a", "b" }));
            // The text splits on ';' and then at the first '=', so b keeps x=y and c, with no '=',
            // gets an empty value. The given defaults are overwritten (a) or kept (d).
            Dictionary<string, string> dic = Conv.StringToDictionary("a=1;b=x=y;c", new Dictionary<string, string> { { "a", "0" }, { "d", "4" } });
            Assert.Equal("1", dic["a"]);
            Assert.Equal("x=y", dic["b"]);
            Assert.Equal(string.Empty, dic["c"]);
            Assert.Equal("4", dic["d"]);
        }

        [Fact]
        public void FechasSeRestanYBuscanElProximoHorario()
        {
            Assert.Equal(TimeSpan.FromHours(26), Conv.DifDate(new DateTime(2024, 1, 1), new DateTime(2024, 1, 2, 2, 0, 0)));
            Assert.True(Conv.DifDate(DateTime.Now.AddMinutes(-5)).TotalMinutes >= 5);
            DateTime manana = DateTime.Today.AddDays(1);
            // From 01:00, before the 9:00 to 18:00 window, the next time is 09:00 on that same
            // day.
            Assert.Equal(manana.AddHours(9), Conv.ProximaFecha(manana.AddHours(1), TimeSpan.FromHours(9), TimeSpan.FromHours(18)));
            DateTime proxima = Conv.ProximaFecha(0, 0, 12);
            Assert.True(proxima > DateTime.Now && proxima <= DateTime.Today.AddDays(1));
        }

        [Fact]
        public void HashesSonEstables()
        {
            Assert.NotNull(Conv.MD5("a", "b"));
            Assert.Equal(Conv.MD5("a", "b"), Conv.MD5("a", "b"));
            // Hashing the two arguments gives a different result from hashing their concatenation.
            Assert.NotEqual(Conv.MD5("a", "b"), Conv.MD5("ab"));
            string fichero = Path.Combine(Path.GetTempPath(), "hash_" + Guid.NewGuid() + ".txt");
            File.WriteAllText(fichero, "abc");
            // A fixed expected digest for the three bytes abc, so any change in the hash or its
            // text form breaks this assertion.
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg", Files.GetMD5Hash(fichero));
            File.Delete(fichero);
        }

        [Fact]
        public void CsvConCodificacionLeeElFichero()
        {
            // The CSV quoting marks are hidden (ja.ju), so only the reading of the file is checked.
            string fichero = Path.Combine(Path.GetTempPath(), "csv_" + Guid.NewGuid() + ".csv");
            File.WriteAllText(fichero, "Codigo;Nombre\r\n1;Ana\r\n", Encoding.UTF8);
            // Reads with ';' as separator, the first row as header and UTF-8 decoding.
            DataTable leida = Conv.CSVToTable(fichero, ';', true, Encoding.UTF8);
            File.Delete(fichero);
            Assert.NotNull(leida);
        }
    }
}
