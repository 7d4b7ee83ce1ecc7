/*
 * Checks the JSon helpers on a dynamic parse: lookups by dotted path, typed getters that fall back
 * to a default, and setters that write JSON literals.
 */
using System;
using Utilidades;
using Xunit;

namespace Tests
{
    public class JSonTests
    {
        [Fact]
        public void LecturasTipadasConValorPorDefecto()
        {
            dynamic json = JSon.GetDynamic("{\"a\":{\"b\":5,\"t\":\"hola\",\"f\":2.5,\"ok\":true},\"vacio\":[],\"lista\":[1,2]}");
            Assert.Equal(5, JSon.Get<int>(json, "a.b"));
            Assert.Equal("hola", JSon.Get<string>(json, "a.t"));
            // The path "a.x" does not exist, so the default 7 comes back.
            Assert.Equal(7, JSon.Get<int>(json, "a.x", 7));
            Assert.Equal(5, JSon.GetInt(json["a"]["b"]));
            Assert.Equal(2.5, JSon.GetNum(json["a"]["f"]));
            Assert.True(JSon.GetBool(json["a"]["ok"]));
            Assert.Equal("hola", JSon.GetStr(json["a"]["t"]));
            // An empty array is not a number, so the fallback 9 is returned.
            Assert.Equal(9, JSon.GetInt(json["vacio"], 9));
            Assert.Equal(2, JSon.GetCount(json["lista"]));
            // Text that cannot be parsed gives null instead of an exception.
            Assert.Null(JSon.GetDynamic("no es json"));
            Assert.Equal("null", JSon.SetStr(null));
            // A double quote inside the text is written as two single quotes, and the whole is
            // wrapped in double quotes.
            Assert.Equal("\"a''b\"", JSon.SetStr("a\"b"));
            // Backslashes and the tab survive a round trip through SetStr and parsing.
            Assert.Equal("C:\\temp\tfin\\", (string)JSon.GetDynamic(JSon.SetStr("C:\\temp\tfin\\")));
            Assert.Equal("true", JSon.SetBool(1));
            // DBNull is written as the literal null.
            Assert.Equal("null", JSon.SetInt(DBNull.Value));
        }
    }
}
