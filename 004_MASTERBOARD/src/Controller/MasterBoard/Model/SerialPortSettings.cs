namespace MasterBoard.Model
{
    public class SerialPortSettings
    {
        public string Port { get; set; }
    }
}
