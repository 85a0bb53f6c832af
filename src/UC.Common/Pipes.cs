/*
 * Sends one-line text commands to the Integrator process over a write-only named pipe on the local
 * machine, named after the executable's file name without its extension. Connect must succeed
 * before any command is sent. It starts the executable at most once while it retries. Each command
 * goes out as "Name argument" and is flushed at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using UC.Common.Logging;

namespace UC.Common.Extensibility.Pipes
{
    public class SimplePipesClient : IDisposable
    {
        private NamedPipeClientStream pipe;
        private StreamWriter writer;

        public string IntegratorExe { get; set; }

        public TimeSpan ConnectRetryInterval { get; set; } = TimeSpan.FromSeconds(1);

        public int ConnectionAttempts { get; set; } = 5;

        /// <summary>
        /// With the defaults, attempt 1 waits a second; if it fails, the executable is started,
        /// attempts 2 to 5 each wait up to a second, and a TimeoutException follows the fifth
        /// failure; errors other than timeout and IO are not caught.
        /// </summary>
        public void Connect()
        {
            var started = false;
            for (var attempt = 1; ; attempt++)
            {
                // "C:\x\Integrator.exe" gives the pipe name "Integrator".
                pipe = new NamedPipeClientStream(".", Path.GetFileNameWithoutExtension(IntegratorExe), PipeDirection.Out);
                try
                {
                    pipe.Connect((int)ConnectRetryInterval.TotalMilliseconds);
                    // AutoFlush sends each line at once, so the Integrator can read it without
                    // waiting for Dispose.
                    writer = new StreamWriter(pipe) { AutoFlush = true };
                    return;
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    pipe.Dispose();
                    Logger.Info($"Connection attempt {attempt} of {ConnectionAttempts} failed: {ex.Message}");
                    if (attempt >= ConnectionAttempts)
                    {
                        throw new TimeoutException("Couldn't connect to " + IntegratorExe, ex);
                    }
                }
                if (!started)
                {
                    Logger.Info("Starting " + IntegratorExe);
                    Process.Start(IntegratorExe);
                    started = true;
                }
            }
        }

        public void MakeCall(string number)
        {
            Send("MakeCall", number);
        }

        public void ShowView(string view)
        {
            Send("ShowView", view);
        }

        /// <summary>
        /// The command sent is "RegisterApiAddress".
        /// </summary>
        public void RegisterApiAdddress(string address)
        {
            Send("RegisterApiAddress", address);
        }

        public void RecordSuspend(string args)
        {
            Send("RecordSuspend", args);
        }

        public void RecordResume(string args)
        {
            Send("RecordResume", args);
        }

        private void Send(string command, string argument)
        {
            // An empty argument still leaves the space, as in "RecordSuspend ".
            writer.WriteLine(command + " " + argument);
        }

        public void Dispose()
        {
            // Disposing the writer also closes the pipe, so disposing the pipe afterwards does
            // nothing more.
            writer?.Dispose();
            pipe?.Dispose();
        }
    }
}
