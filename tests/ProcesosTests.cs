/*
 * Exercises Procesos on Linux: it follows a process by id until it ends, closes duplicates by
 * executable name, starts commands without waiting for their output, and reads free RAM and the
 * timing of garbage collection. Each test instance gets its own temp directory. Dispose resets the
 * static minutosComprobarRam to 0, so the value set in MideLaRamYRecogeLaBasura does not reach
 * other tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Utilidades;
using Xunit;

namespace Tests
{
    public class ProcesosTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "procesos_" + Guid.NewGuid());

        public ProcesosTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Procesos.minutosComprobarRam = 0;
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SigueUnProcesoHastaQueTermina()
        {
            // sleep 60 outlives the test, so only the Kill below ends it.
            Process p = Process.Start("sleep", "60");
            Assert.True(Procesos.Exist(p.Id));
            Assert.Equal(p.Id, Procesos.GetById(p.Id).Id);
            // A 1-second wait on a running sleep is expected to run out and return false.
            Assert.False(Procesos.WhaitClose(p.Id, 1));
            p.Kill();
            Assert.True(Procesos.WhaitClose(p.Id, 5));
            // This overload takes the Process object rather than its id.
            Assert.False(Procesos.Exist(p));
            Assert.Null(Procesos.GetById(p.Id));
        }

        [Fact]
        public void CierraLosDuplicadosPorNombre()
        {
            // A copy of sleep under a name of its own, so that no other process is touched.
            string nombre = "dup" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string exe = Path.Combine(dir, nombre);
            // A copied binary gives the processes a name that no other process has.
            File.Copy("/bin/sleep", exe);
            Process a = Process.Start(exe, "60");
            Process b = Process.Start(exe, "60");
            // Both copies are expected to be closed, so neither one is kept.
            Procesos.CerrarProcesosDuplicados(0, nombre);
            Assert.True(Procesos.WhaitClose(a.Id, 5));
            Assert.True(Procesos.WhaitClose(b.Id, 5));
        }

        [Fact]
        public void StartSinEsperarNoBloqueaLaSalida()
        {
            // A stand-in cmd.exe on the PATH runs the joined commands with sh.
            File.WriteAllText(Path.Combine(dir, "cmd.exe"), "#!/bin/sh\nshift\nexec sh -c \"$*\"\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, "cmd.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The temp directory goes first on PATH so its cmd.exe is found before any other; the
            // finally restores the old PATH.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                // More output than a pipe holds, then a file that shows the commands ended.
                Assert.Null(Procesos.Start(dir, false, 0, "head -c 1000000 /dev/zero", "touch hecho"));
                // The marker file is polled for up to 10 s, since Start does not wait for the
                // commands to end.
                DateTime limite = DateTime.Now.AddSeconds(10);
                while (DateTime.Now < limite && !File.Exists(Path.Combine(dir, "hecho")))
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.True(File.Exists(Path.Combine(dir, "hecho")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void MideLaRamYRecogeLaBasura()
        {
            int[] ram = Procesos.RamLibre();
            Assert.True(ram[1] > 0 && ram[1] <= ram[2]);
            // ram[0] is expected to be the percentage of ram[1] in ram[2], using integer division;
            // for example 2000 of 8000 gives 25. The 100L makes the product a long, so it cannot
            // overflow an int.
            Assert.Equal(ram[1] * 100L / ram[2], ram[0]);
            // EsAdministrador is expected to be true exactly when the tests run as root.
            Assert.Equal(Environment.UserName == "root", Procesos.EsAdministrador());

            // Forced, it runs and stamps the time; within minutosComprobarRam an unforced call is skipped.
            Procesos.RecolectorBasura(true);
            DateTime ultimo = (DateTime)Cache.Get("ULTIMO_GC");
            Assert.True(DateTime.Now - ultimo < TimeSpan.FromMinutes(1));
            Procesos.minutosComprobarRam = 10;
            // This unforced call comes within 10 minutes of the forced one, so ULTIMO_GC keeps its
            // earlier time.
            Procesos.RecolectorBasura();
            Assert.Equal(ultimo, Cache.Get("ULTIMO_GC"));
        }
    }
}
