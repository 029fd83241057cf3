// Stand-in for DLib.G60DLevelDriver: the D-Level USB driver of the G60 recycler, playing the device.
namespace DLib
{
    public class G60DLevelDriver : DLevelDriver
    {
    }
}
