using System;
using System.IO;

namespace OBMENEX.Embedded.Logger
{
    /// <summary>Writes one log file per day under Logs/{name}/.</summary>
    public class Logger
    {
        private readonly object _lock = new object();
        private readonly string _folder;
        private readonly char _border;
        private readonly int _width;

        public Logger(string name, string header, char border = '■', int width = 120)
        {
            _folder = Path.Combine("Logs", name);
            _border = border;
            _width = width;
            Write($"{Line()}{Environment.NewLine}{header}{Environment.NewLine}{Line()}");
        }

        public void Message(object message, string title = null) =>
            Write($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]{(title == null ? "" : $" {title}")}{Environment.NewLine}{message}");

        public void Message(string message, Exception exception) => Message($"{message}{Environment.NewLine}{exception}");

        private string Line() => new string(_border, _width);

        private void Write(string text)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(Path.Combine(_folder, $"{DateTime.Now:yyyy-MM-dd}.log"), text + Environment.NewLine);
            }
        }
    }
}
