using System;
using System.IO;
using Utilidades;
using Xunit;

namespace Tests
{
    public class LogTests
    {
        [Fact]
        public void RegistraEnMemoriaYLuegoEnFichero()
        {
            // One mode serves the whole process, so memory comes first and then the file module
            // switches it. The line format is hidden (ja.ju): only the growth of the text is
            // checked.
            Log.InicializaLog(Log.TipoLog.Memoria);
            Assert.Equal(Log.TipoLog.Memoria, Log.tipoLog);
            Log.ClearMemoria();
            Log.Info("uno");
            int largo = Log.GetLogMemoria().Length;
            Assert.True(largo > 0);
            Log.LogFiltro.OnHilo(false);
            Log.Debug("filtrado");
            Assert.Equal(largo, Log.GetLogMemoria().Length);
            Log.LogFiltro.OnHilo(true);
            Log.Debug("dos");
            Assert.True(Log.GetLogMemoria().Length > largo);

            Log.dirLog = Path.Combine(Path.GetTempPath(), "log_" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
            Log.InicializaLog4NetDef("LogTests");
            Log.Error("error de prueba", false);
            Assert.Equal(Log.TipoLog.Log4Net, Log.tipoLog);
            Assert.Equal(Path.Combine(Log.dirLog, "LogTests.log"), Log.fileLog);
            Assert.True(File.Exists(Log.fileLog));
            // With log4net there is no memory text: clearing it does nothing.
            Log.ClearMemoria();
            Assert.Null(Log.GetLogMemoria());
        }
    }
}
