/*
 * Stand-in for the application that the launcher installs and starts, which can't be had here.
 * Built as "Riven Tool.exe", it listens on the per-user pipe that Program.ShowRunning connects
 * to, appends "start <process id>" to app.log in its own folder when it starts and
 * "show <process id>" each time it receives "show", and runs until it is closed or killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace RivenApp
{
    static class App
    {
        static void Main()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.log");
            int id = Process.GetCurrentProcess().Id;
            File.AppendAllText(log, "start " + id + "\n");
            // Same name rule as the launcher: "RivenTool-" plus the letters and digits of the
            // user name, capped at 50 characters.
            StringBuilder name = new StringBuilder("RivenTool-");
            foreach (char c in Environment.UserName)
                if (Char.IsLetterOrDigit(c) && name.Length < 50) name.Append(c);
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(name.ToString(),
                    PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    byte[] buffer = new byte[16];
                    int n = pipe.Read(buffer, 0, buffer.Length);
                    if (Encoding.ASCII.GetString(buffer, 0, n) == "show")
                        File.AppendAllText(log, "show " + id + "\n");
                }
            }
        }
    }
}
