// Stand-in for the child program that Padre starts (ProgramaHijo), which can't be had here.
// It only creates the settings folder that dir_config names, then stays running until it is
// killed. It sends no VIVO and no command: whoever plays the child writes those.
using System;
using System.IO;
using System.Threading;

namespace Hijo
{
    class Program
    {
        static void Main()
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RenovadorMulticuentas");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
