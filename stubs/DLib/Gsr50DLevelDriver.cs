// Stand-in for DLib.Gsr50DLevelDriver: the D-Level USB driver of the GSR50 recycler, playing the device.
namespace DLib
{
    public class Gsr50DLevelDriver : DLevelDriver
    {
    }
}
