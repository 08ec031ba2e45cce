/*
 * Runs the real parent program through Ejecucion and checks how it manages its child: starting it
 * with the parent's own arguments, reading the child's state file datos_hijo.pi and answering OK
 * in datos_padre.pi, acting on REINICIAME, MUERETE, MATAME and MATATODOS, serving the same
 * messages over a named pipe, and restarting a silent child after three minutes. Each test first
 * waits in Hijo until the child runs and its settings folder exists, so no file is written before
 * that folder is there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Xunit;

namespace Padre.Tests
{
    public class PadreTests
    {
        /// <summary>
        /// Hijos only lists this run's child processes, so a pid reused by some other program is
        /// not taken as alive.
        /// </summary>
        static bool Vivo(Ejecucion e, int pid) => e.Hijos().Any(h => h.Pid == pid);

        [Fact]
        public void Arranca_el_hijo_con_los_argumentos_del_padre()
        {
            using var e = new Ejecucion("-x");
            e.Hijo();
            var argumentos = e.Hijos()[0].Argumentos;
            // The /proc command line is NUL-split, e.g. [mono, …, Renovador Multicuentas.exe,
            // tabc, -x, ""]: everything up to the child's exe is skipped and the empty trailing
            // entry is dropped, leaving [tabc, -x].
            Assert.Equal(new[] { e.Nombre, "-x" }, argumentos.SkipWhile(a => a != "Renovador Multicuentas.exe").Skip(1).Where(a => a != ""));
        }

        [Fact]
        public void Fichero_de_estado_fresco_recibe_OK_y_uno_viejo_se_ignora()
        {
            using var e = new Ejecucion();
            int hijo = e.Hijo();

            // Written 20 seconds ago: its MATAME is not acted on and no OK is written.
            string viejo = e.Fichero(".tmp");
            File.WriteAllText(viejo, "MATAME");
            // The file is backdated under a temporary name and then renamed, so datos_hijo.pi
            // appears already old; the rename keeps its write time.
            File.SetLastWriteTime(viejo, DateTime.Now.AddSeconds(-20));
            File.Move(viejo, e.Fichero("datos_hijo.pi"));
            Thread.Sleep(3000);
            Assert.True(Vivo(e, hijo));
            Assert.Equal("", e.Leer("datos_padre.pi"));

            File.WriteAllText(e.Fichero("datos_hijo.pi"), "VIVO");
            Assert.True(Ejecucion.Esperar(() => e.Leer("datos_padre.pi") == "OK", 5));
        }

        [Fact]
        public void Ordenes_del_fichero_de_estado()
        {
            using var reinicia = new Ejecucion();
            using var mata = new Ejecucion();
            using var todos = new Ejecucion();
            // Three runs start together so their children come up in parallel.
            int hijo = reinicia.Hijo(), hijoMata = mata.Hijo(), hijoTodos = todos.Hijo();
            File.WriteAllText(reinicia.Fichero("datos_hijo.pi"), "REINICIAME");
            File.WriteAllText(mata.Fichero("datos_hijo.pi"), "MATAME");
            File.WriteAllText(todos.Fichero("datos_hijo.pi"), "MATATODOS");

            // REINICIAME: a new child, and the file blanked.
            int nuevo = reinicia.Hijo(hijo, 15);
            Assert.Equal("", reinicia.Leer("datos_hijo.pi").Trim());
            // MUERETE: the parent ends, the child stays.
            File.WriteAllText(reinicia.Fichero("datos_hijo.pi"), "MUERETE");
            Assert.True(reinicia.Padre.WaitForExit(5000));
            Assert.True(Vivo(reinicia, nuevo));

            // MATAME: the child ends, the parent stays.
            Assert.False(Vivo(mata, hijoMata));
            // mata has no wait of its own: the seconds spent waiting on reinicia have given its
            // parent time to act.
            Assert.False(mata.Padre.HasExited);

            // MATATODOS: both end.
            Assert.True(todos.Padre.WaitForExit(5000));
            Assert.False(Vivo(todos, hijoTodos));
        }

        [Fact]
        public void Tuberia_con_nombre()
        {
            using var e = new Ejecucion();
            int hijo = e.Hijo();
            using (var cliente = new NamedPipeClientStream(".", e.Nombre, PipeDirection.InOut))
            {
                cliente.Connect(5000);
                var stream = new StreamString(cliente);
                stream.WriteString("VIVO");
                // Every message on the pipe is answered OK.
                Assert.Equal("OK", stream.ReadString());
                Assert.True(Ejecucion.Esperar(() => e.Leer("datos_padre.log").Contains("He recibido VIVO"), 5));

                stream.WriteString("REINICIAME");
                Assert.Equal("OK", stream.ReadString());
                e.Hijo(hijo, 10);
            }

            // After the first client leaves, a second one is served. Under Mono the old instance
            // still takes connections until its next read fails, so the second client waits.
            Thread.Sleep(3000);
            using (var cliente = new NamedPipeClientStream(".", e.Nombre, PipeDirection.InOut))
            {
                cliente.Connect(5000);
                var stream = new StreamString(cliente);
                stream.WriteString("VIVO");
                Assert.Equal("OK", stream.ReadString());
            }
        }
    }

    public class TresMinutosTests
    {
        [Fact]
        public void Sin_VIVO_en_tres_minutos_el_hijo_se_reinicia_una_vez()
        {
            using var e = new Ejecucion();
            using var caido = new Ejecucion();
            int hijo = e.Hijo(), hijoCaido = caido.Hijo();
            // A child that has already ended is started again too.
            Process.GetProcessById(hijoCaido).Kill();
            // Up to 200 seconds, since the restart only comes after three minutes without VIVO.
            int nuevo = e.Hijo(hijo, 200);
            // By the time e's child is restarted, caido's three minutes have passed as well, so 10
            // seconds are enough.
            caido.Hijo(hijoCaido, 10);
            Thread.Sleep(8000);
            // After 8 more seconds only the new child exists, so the restart happened just once.
            Assert.Equal(new[] { nuevo }, e.Hijos().Select(h => h.Pid));
        }
    }
}
