// Stand-in for DLib.DLibError: the error code and text a DLib driver reports with each reply (0 = no error).
namespace DLib
{
    public class DLibError
    {
        public DLibError(uint error, string description)
        {
            Error = error;
            Description = description;
        }

        public uint Error { get; private set; }

        public string Description { get; private set; }
    }
}
