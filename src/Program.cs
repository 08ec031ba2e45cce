/*
 * Runs a child executable and watches it, restarting or stopping it on commands the child sends
 * through a shared file or, when a first argument is given, through a named pipe of that name. The
 * same name prefixes every file in the RenovadorMulticuentas folder under the user's application
 * data, so different pipe names keep separate files. Main writes OK to the parent file, starts a
 * one-second timer and the child, then sleeps forever. OnTimedEvent polls the child file and
 * answers with OK, while OnPipeConnected serves pipe messages. Both handlers run on pool threads
 * and share proceso and ultimotiempoVIVO, and a child with no VIVO for over three minutes is
 * restarted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;

namespace Padre
{
    class Program
    {
        //Nombre de la carpeta de nuestras configuraciones de la appData
        public static string applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        
        public static string ProgramaHijo = "Renovador Multicuentas.exe";
        /// <summary>
        /// Holds all communication files and the log. Paths are joined with "/" after this "\\"
        /// part, and Windows accepts both separators.
        /// </summary>
        public static string dir_config = applicationDataFolderPath+"\\RenovadorMulticuentas";
        /// <summary>
        /// Stays empty unless a first argument is given. That argument then names the pipe and
        /// prefixes each file name, so argument x gives xdatos_hijo.pi.
        /// </summary>
        public static string nombrePipe = "";
        /// <summary>
        /// Time of the last VIVO seen from the file or the pipe. The timer restarts the child when
        /// this is more than three minutes old.
        /// </summary>
        public static DateTime ultimotiempoVIVO = DateTime.Now;
        public static String[] arguments = Environment.GetCommandLineArgs();
        /// <summary>
        /// Set once in Main. The handlers kill and restart this same Process object rather than
        /// creating a new one.
        /// </summary>
        public static Process proceso;

        //ficheros de comunicación padre - hijo
        public static string fichero_pipe_hijo = "datos_hijo.pi";
        /// <summary>
        /// The parent writes OK here on start and on each timer tick that finds the child file
        /// fresh.
        /// </summary>
        public static string fichero_pipe_padre= "datos_padre.pi";
        /// <summary>
        /// Written by escribir_log, one timestamped line per call.
        /// </summary>
        public static string fichero_pipe_padre_log = "datos_padre.log";
      
        public static void Main()
        {
            string Argumentos = "";
           
            // Lets the loop skip index 0, which GetCommandLineArgs fills with the parent's own
            // executable path.
            int indicadorArgumentos = 0;
            foreach (string Argumento in arguments)
            {
                if (indicadorArgumentos != 0)
                {
                    // Every argument after the executable path is passed on to the child in quotes,
                    // with a trailing space. For example, "abc -x" becomes "\"abc\" \"-x\" ".
                    Argumentos = Argumentos+"\""+Argumento + "\" ";
                }
                indicadorArgumentos++;
                

            }


            
            // The first argument becomes the pipe name but is still passed to the child with the
            // rest. Without it, no pipe server is started.
            if (arguments.Count() > 1)
            {
                nombrePipe = arguments[1];
                pipas();
            }

           

            // Tells the child side the parent is up, and errors such as a missing folder are
            // ignored. File.OpenWrite does not truncate, so OK replaces only the first bytes of an
            // existing file.
            try
            {
                //escribir nuestra información en el fichero de comunicación con el hijo
                FileStream FS = File.OpenWrite(dir_config + "/" + nombrePipe+fichero_pipe_padre);
                UTF8Encoding encoding = new UTF8Encoding(true);
                
                Byte[] info = encoding.GetBytes("OK");

                // Add some information to the file.
                FS.Write(info, 0, info.Length);


                FS.Close();
                FS.Dispose();
            }
            catch { }

            //creamos el timer para mirar si seguimos vivos
            var timer = new System.Timers.Timer { Interval = 1000 };
            timer.Elapsed += OnTimedEvent;
            timer.AutoReset = true;
            // Ticks every second on a pool thread, and AutoReset keeps it repeating, so a slow
            // tick can overlap the next one.
            timer.Enabled = true;


            //Arrancamos el hijo 
            proceso = System.Diagnostics.Process.Start(ProgramaHijo, Argumentos);
            
            // Keeps Main from returning, which would end the process while the timer and pipe
            // handlers still run on background threads.
            while (true)
            {
                Thread.Sleep(30000);
                escribir_log("Bucle principal:");
            }

            
        }

        /// <summary>
        /// Acts on the child file only when it was written within the last 10 seconds. The
        /// three-minute check at the end runs on every tick, whatever the file held.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            escribir_log("timerCallback");
            DateTime now = DateTime.Now;
            string text = "";

            // Starts above the 10-second limit, so a failure to get the write time skips the
            // command checks. A missing file gives a far-past time rather than an error, which
            // also lands above the limit.
            double segundos = 1000;
            try
            {
                DateTime fechaFichero = File.GetLastWriteTime(dir_config + "/" + nombrePipe + fichero_pipe_hijo);
                segundos = (now - fechaFichero).TotalSeconds;
                escribir_log("segundos:" + segundos);
            }
            catch
            {
                escribir_log("error leyendo fecha fichero");
            }

            // For example, a file written 4 seconds ago gives segundos 4 and is read, while one
            // written 12 seconds ago is ignored this tick.
            if (segundos <= 10)
            {
                try
                {
                    text = File.ReadAllText(dir_config + "/" + nombrePipe + fichero_pipe_hijo);
                }
                catch (Exception ex)
                {
                    escribir_log("error leyendo " + ex.Message);
                    // A read error, such as the file being held open elsewhere, is counted as a
                    // sign of life.
                    text = "VIVO";
                }
                escribir_log(text);



                    try
                    {
                        //escribir nuestra información en el fichero de comunicación con el hijo
                        FileStream FS = File.OpenWrite(dir_config + "/" + nombrePipe + fichero_pipe_padre);
                        UTF8Encoding encoding = new UTF8Encoding(true);

                        Byte[] info = encoding.GetBytes("OK");

                        // Add some information to the file.
                        FS.Write(info, 0, info.Length);


                        FS.Close();
                        FS.Dispose();
                    }
                    catch
                    { }




                    // These tests use Contains, so padding or several commands in one text still
                    // match. They run in this order, and MUERETE or MATATODOS exit before any
                    // later test.
                    if (text.Contains("VIVO"))
                    {
                        ultimotiempoVIVO = DateTime.Now;
                    }


                    // Ends only the parent and leaves the child running.
                    if (text.Contains("MUERETE"))
                    {
                        ficherohijo_limpiar();
                        Environment.Exit(0);
                    }

                    if (text.Contains("MATAME"))
                    {
                        // The parent keeps running, so unless VIVO arrives through the pipe, the
                        // three-minute check later starts the child again.
                        proceso.Kill();
                        proceso.WaitForExit();
                        ficherohijo_limpiar(); //le dejo el fichero limpio para que no lo lea nada mas entrar
                    }

                    if (text.Contains("REINICIAME"))
                    {
                        proceso.Kill();
                        proceso.WaitForExit();
                        // le metemos unos segundos para que arranque todo correctamente
                        Thread.Sleep(8000);
                        ficherohijo_limpiar(); //le dejo el fichero limpio para que no lo lea nada mas entrar
                        
                        // Starting the same Process object again launches the child with the file
                        // name and arguments set in Main.
                        proceso.Start();
                    }

                    if (text.Contains("MATATODOS"))
                    {
                        proceso.Kill();
                        proceso.WaitForExit();
                        ficherohijo_limpiar();
                        Environment.Exit(0);

                    }

                

            }

            // For example, if the last VIVO was 181 seconds ago, TotalMinutes is about 3.02 and
            // the child is restarted. At 180 seconds or less, it is not.
            if ((now - ultimotiempoVIVO).TotalMinutes > 3)
            {
                escribir_log("mas de 3 minutos");
                // A child that has already ended (crashed or killed by a command) is only started again.
                if (!proceso.HasExited) proceso.Kill();
                proceso.WaitForExit();
                ficherohijo_limpiar(); //le dejo el fichero limpio para que no lo lea nada mas entrar
                proceso.Start();
                // Gives the new child another three minutes before the next forced restart.
                ultimotiempoVIVO = DateTime.Now;
            }
        }
        
        /// <summary>
        /// Begins an asynchronous wait for a single client. OnPipeConnected runs on connection and
        /// arranges every later wait itself.
        /// </summary>
        private static void pipas()
        { 
            PipeSecurity ps = new PipeSecurity();
            PipeAccessRule psRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
            ps.AddAccessRule(psRule);
            NamedPipeServerStream _PipeServer = new NamedPipeServerStream(nombrePipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _PipeServer.BeginWaitForConnection(new AsyncCallback(OnPipeConnected), _PipeServer);

           
        }

        /// <summary>
        /// Overwrites the start of the child file with spaces so a handled command is not read
        /// again, and bytes past that length are kept. The write also refreshes the file time, so
        /// the next ticks read the file but match no command.
        /// </summary>
        public static void ficherohijo_limpiar()
        {
            try
            {
                //escribir nuestra información en el fichero de comunicación con el hijo
                FileStream FS = File.OpenWrite(dir_config + "/" + nombrePipe + fichero_pipe_hijo);
                UTF8Encoding encoding = new UTF8Encoding(true);

                Byte[] info = encoding.GetBytes("                                  ");

                // Add some information to the file.
                FS.Write(info, 0, info.Length);


                FS.Close();
                FS.Dispose();
            }
            catch
            { }
        }

        /// <summary>
        /// Serves one client until a read or write fails. It then closes the pipe and opens a new
        /// server under the same name, so at most one client is served at a time.
        /// </summary>
        private static void OnPipeConnected(IAsyncResult ar)
        {
            NamedPipeServerStream pipeServer = (NamedPipeServerStream)ar.AsyncState;
            pipeServer.EndWaitForConnection(ar);
            StreamString Stream = new StreamString(pipeServer);
            while (true)
            {
                try
                {

                    string text = Stream.ReadString();
                    
                    // Each message is answered with OK before it is acted on. The matches below
                    // are exact, unlike the Contains tests on the file.
                    Stream.WriteString("OK");
                    escribir_log("He recibido " + text);
                    

                    if (text == "VIVO")
                    {
                        ultimotiempoVIVO = DateTime.Now;
                    }


                    if (text == "MUERETE")
                    {
                        // Pipe commands leave the child file as it is, unlike the same commands in
                        // OnTimedEvent.
                        Environment.Exit(0);
                    }
                    
                    if (text == "MATAME")
                    {
                        proceso.Kill();
                        proceso.WaitForExit();
                    }

                    if (text == "REINICIAME")
                    {
                        proceso.Kill();
                        proceso.WaitForExit();
                        // Restarts without the 8-second pause that the file command uses.
                        proceso.Start();
                    }

                    if (text == "MATATODOS")
                    {
                        proceso.Kill();
                        proceso.WaitForExit();
                        Environment.Exit(0);

                    }
                    // Limits the loop to at most one message per second.
                    Thread.Sleep(1000);
                    
                }
                // Catch the IOException that is raised if the pipe is broken
                // or disconnected.
                catch (Exception)
                {
                    
                    // Any exception, including a disconnected client, ends this session and leads
                    // to opening a new server.
                    break;
                }
                
            }
            pipeServer.Disconnect();
            pipeServer.Close();
            pipeServer = null;
            pipeServer = new NamedPipeServerStream(nombrePipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipeServer.BeginWaitForConnection(new AsyncCallback(OnPipeConnected), pipeServer);
            
        }

        /// <summary>
        /// Errors are swallowed, so a failed log write never stops the handler that called it.
        /// </summary>
        public static void escribir_log(string mensaje_recibido)
        {
            try
            {
                File.AppendAllText(dir_config + "/" + nombrePipe + fichero_pipe_padre_log, DateTime.Now + " " + mensaje_recibido + Environment.NewLine);
            }
            catch { }
        }

    }
}
