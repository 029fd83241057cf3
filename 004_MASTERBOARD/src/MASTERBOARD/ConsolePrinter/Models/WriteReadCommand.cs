/*
 * Holds the outcome of a command exchange: an Ok flag, separate write and read error flags, an
 * exception and a byte buffer.
 */
using System;

namespace MasterBoard
{
    internal class WriteReadCommand
    {
        internal bool Ok { get; set; }
        internal byte[] Buffer { get; set; }
        internal bool WriteError { get; set; }
        internal bool ReadError { get; set; }
        public Exception Ex { get; set; }
        /// <summary>
        /// Bytes {1, 2} give ", 1, 2". A null Buffer stops the loop at once and gives an empty
        /// string.
        /// </summary>
        public override string ToString()
        {
            string result = "";
            for (int i = 0; i < Buffer?.Length; i++)
                result += string.Format(", {0}", Buffer[i]);

            return result;
        }
    }
}
