using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// Extracts the transactions and the BV serial number recorded by a device, from a file, a folder or the unit itself
    /// </summary>
    [ComVisible(true)]
    [Guid("52CCB814-D1D6-468A-9DF2-346DB5EA418C")]
    public interface ITransaction
    {
        event ErrorOccurredDelegate ErrorOccurred;

        event CommandExecutedDelegate CommandExecuted;

        void Init(SupportedModel model);

        SupportedModel SelectedModel { get; }

        void ExtractTransactionsFromFile(string strFileName);

        void ExtractTransactionsFromFolder(string strFolderName);

        void ExtractTransactionsFromUnit(Control control, bool blPreserveFile = false);

        void ExtractBVSerialFromFile(string strFileName);

        void ExtractBVSerialFromUnit(Control control);

        void FindTransactionsInFile(string strFileName, long lStartTicks = 0, long lStopTicks = 0);

        void FindTransactionsInFolder(string strFolderName, long lStartTicks = 0, long lStopTicks = 0);

        void FindTransactionsInUnit(Control control, long lStartTicks = 0, long lStopTicks = 0);
    }

    [ComVisible(true)]
    [Guid("A9A9DC60-F8DC-4C8C-90E1-AE8B32E70483")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITransactionEvents
    {
        void ErrorOccurred(object sender, ErrorOccurredEventArgs e);

        void CommandExecuted(object sender, CommandExecutedEventArgs e);
    }
}
