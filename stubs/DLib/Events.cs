// Stand-in for DLib's event arguments and delegates: command replies, progress reports and driver errors.
using System;
using System.Collections.Generic;

namespace DLib
{
    public delegate void CommandCompletedDelegate(object sender, CommandCompletedEventArgs e);

    public delegate void ProgressReceivedDelegate(object sender, ProgressReceivedEventArgs e);

    public delegate void ErrorOccurredDelegate(object sender, ErrorOccurredEventArgs e);

    public class CommandCompletedEventArgs : EventArgs
    {
        public CommandCompletedEventArgs(DCommand command, Dictionary<string, DParameter> response, DLibError error)
        {
            Command = command;
            Response = response;
            Error = error;
        }

        /// <summary>The command answered; null for the answer to Connect/Reconnect/Disconnect</summary>
        public DCommand Command { get; private set; }

        public Dictionary<string, DParameter> Response { get; private set; }

        public DLibError Error { get; private set; }
    }

    public class ProgressReceivedEventArgs : EventArgs
    {
        public ProgressReceivedEventArgs(string commandName, Dictionary<string, DParameter> progress)
        {
            CommandName = commandName;
            Progress = progress;
        }

        public string CommandName { get; private set; }

        public Dictionary<string, DParameter> Progress { get; private set; }
    }

    public class ErrorOccurredEventArgs : EventArgs
    {
        public ErrorOccurredEventArgs(DLibError error)
        {
            DLibError = error;
        }

        public DLibError DLibError { get; private set; }
    }

    /// <summary>Reply of a ccTalk driver: the raw request and response frames</summary>
    public class CcCommandCompletedEventArgs : CommandCompletedEventArgs
    {
        public CcCommandCompletedEventArgs(byte[] request, byte[] response, DLibError error)
            : base(null, null, error)
        {
            Request = request;
            Response = response;
        }

        public byte[] Request { get; private set; }

        public new byte[] Response { get; private set; }
    }
}
