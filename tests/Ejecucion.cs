using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Padre.Tests
{
    /// <summary>
    /// One run of the real Padre.exe under mono, with the stand-in child beside it, a HOME of its
    /// own and a first argument of its own. Everything it started is ended on Dispose.
    /// </summary>
    sealed class Ejecucion : IDisposable
    {
        public readonly string Nombre = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        public readonly string Home = Directory.CreateTempSubdirectory().FullName;
        public readonly Process Padre;

        public Ejecucion(string argumentosExtra = "")
        {
            string raiz = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(raiz, "src", "Padre.csproj")))
            {
                raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
            }
            var info = new ProcessStartInfo("mono", "Padre.exe " + Nombre + " " + argumentosExtra)
            {
                WorkingDirectory = Path.Combine(raiz, "out"),
                UseShellExecute = false,
            };
            info.Environment["HOME"] = Home;
            info.Environment.Remove("XDG_CONFIG_HOME");
            info.Environment["MONO_IOMAP"] = "all";
            Padre = Process.Start(info);
        }

        public string Fichero(string nombre) => Path.Combine(Home, ".config", "RenovadorMulticuentas", Nombre + nombre);

        public string Leer(string nombre) => File.Exists(Fichero(nombre)) ? File.ReadAllText(Fichero(nombre)) : "";

        /// <summary>Running processes whose command line holds this run's name, with their arguments.</summary>
        public (int Pid, string[] Argumentos)[] Procesos()
        {
            return Directory.GetDirectories("/proc").Select(d =>
            {
                try { return (int.Parse(Path.GetFileName(d)), File.ReadAllText(d + "/cmdline").Split('\0')); }
                catch { return (0, new string[0]); }
            }).Where(p => p.Item2.Contains(Nombre)).ToArray();
        }

        public (int Pid, string[] Argumentos)[] Hijos() => Procesos().Where(p => p.Argumentos.Contains("Renovador Multicuentas.exe")).ToArray();

        /// <summary>Waits for exactly one running child, other than the one given, with its settings
        /// folder made, and gives its pid.</summary>
        public int Hijo(int anterior = 0, int segundos = 15)
        {
            int pid = 0;
            Assert.True(Esperar(() => Hijos() is var h && h.Length == 1 && (pid = h[0].Pid) != anterior
                && Directory.Exists(Path.GetDirectoryName(Fichero(""))), segundos));
            return pid;
        }

        public static bool Esperar(Func<bool> condicion, int segundos)
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            while (!condicion())
            {
                if (DateTime.Now > limite) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            foreach (var p in Procesos())
            {
                try { Process.GetProcessById(p.Pid).Kill(); } catch { }
            }
            Padre.WaitForExit();
            File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + Nombre));
            Directory.Delete(Home, true);
        }
    }
}
