/*
 * Keeps one process running through a named mutex. The first process holds the mutex and listens
 * on a named pipe. Any later process writes its arguments to that pipe and reports that it is not
 * first. Arguments travel joined by null characters and are split back apart on the listener's
 * side.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace PelvoBex.Classes
{
    /// <summary>
    /// Keeps one RenriRel running: a later launch hands its command line to the first one and ends.
    /// </summary>
    public static class SingleInstance
    {
        private const string Name = "RenriRel";
        private static Mutex _mutex;

        public static bool IsFirstInstance(ISingleInstanceApp app)
        {
            // Kept in a static field so the owned mutex stays referenced for the life of the
            // process.
            _mutex = new Mutex(true, Name, out bool isFirst);
            if (isFirst)
            {
                new Thread(() => Listen(app)) { IsBackground = true }.Start();
                return true;
            }

            using (var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out))
            using (var writer = new StreamWriter(pipe))
            {
                pipe.Connect(5000);
                writer.Write(string.Join("\0", Environment.GetCommandLineArgs()));
            }
            return false;
        }

        private static void Listen(ISingleInstanceApp app)
        {
            while (true)
            {
                using (var pipe = new NamedPipeServerStream(Name, PipeDirection.In))
                using (var reader = new StreamReader(pipe))
                {
                    pipe.WaitForConnection();
                    app.SignalExternalCommandLineArgs(reader.ReadToEnd().Split('\0'));
                }
            }
        }
    }
}
