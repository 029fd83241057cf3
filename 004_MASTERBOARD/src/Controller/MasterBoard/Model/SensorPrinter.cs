using MasterBoard.UpdSdk;

namespace MasterBoard.Model
{
    public enum SensorPrinter
    {
        UpdStatusOffline = define.UPD_STATUS_OFFLINE,
        UpdStatusNormal = define.UPD_STATUS_NORMAL,
        UpdStatusDoorOpen = define.UPD_STATUS_DOOR_OPEN,
        UpdStatusPaperEnd = define.UPD_STATUS_PAPER_END,
        UpdStatusNearEnd = define.UPD_STATUS_NEAR_END,
        UpdStatusPaperFull = define.UPD_STATUS_PAPER_FULL,
        UpdStatusOtherErr = define.UPD_STATUS_OTHER_ERR,
        UpdStatusPaperJam = define.UPD_STATUS_PAPER_JAM
    }
}
