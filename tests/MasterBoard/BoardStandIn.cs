using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Kiosk.Tests.MasterBoard
{
    /// <summary>The stand-in I/O board on a socat pty pair and the SK1 printer's spooler folder, started as the README does.</summary>
    internal sealed class BoardStandIn : IDisposable
    {
        public const string Printer = "SANEI SK1-31S-UNI-US";
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>On tmpfs where there is one: the board reads the next frame only once its state is written, which can wait on a busy disk</summary>
        public string Folder { get; } = Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath(), "masterboard-" + Guid.NewGuid().ToString("N"));
        public string Port { get; }
        public string Spooler => Path.Combine(Folder, "spooler");
        public string State => File.ReadAllText(Path.Combine(Folder, "board"));

        private readonly Process _socat;
        private readonly Process _board;

        public BoardStandIn(string port = "com")
        {
            Port = Path.Combine(Folder, port);
            Directory.CreateDirectory(Spooler);
            SetPrinter("normal");
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Folder}/board-pty");
            WaitFor(() => File.Exists(Path.Combine(Folder, "board-pty")));
            _board = Process.Start(Path.Combine(Root, "stubs/MasterBoard/bin/board"), $"{Folder}/board-pty {Folder}");
            WaitFor(() => File.Exists(Path.Combine(Folder, "board")));
        }

        public void SetSensors(string inputs) => File.WriteAllText(Path.Combine(Folder, "sensors"), inputs);

        public void SetPrinter(string state) => File.WriteAllText(Path.Combine(Spooler, Printer), state);

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            for (var waited = 0; !condition(); waited += 100)
            {
                if (waited > milliseconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        private static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "Kiosk.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

        public void Dispose()
        {
            foreach (var process in new[] { _board, _socat })
                if (!process.HasExited)
                    process.Kill();
            _socat.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
