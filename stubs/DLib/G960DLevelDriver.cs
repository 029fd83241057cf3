// Stand-in for DLib.G960DLevelDriver: the D-Level USB driver of the G960 recycler, playing the device.
namespace DLib
{
    public class G960DLevelDriver : DLevelDriver
    {
    }
}
