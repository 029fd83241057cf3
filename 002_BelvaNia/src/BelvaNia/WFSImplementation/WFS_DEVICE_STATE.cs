namespace WFSImplementation
{
    /// <summary>State of an XFS device (fwDevice)</summary>
    internal enum WFS_DEVICE_STATE
    {
        WFS_STAT_DEVONLINE = 0,
        WFS_STAT_DEVOFFLINE = 1,
        WFS_STAT_DEVPOWEROFF = 2,
        WFS_STAT_DEVNODEVICE = 3,
        WFS_STAT_DEVHWERROR = 4,
        WFS_STAT_DEVUSERERROR = 5,
    }
}
