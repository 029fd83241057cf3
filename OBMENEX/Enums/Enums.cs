namespace OBMENEX.Enums
{
    public enum DocumentType { Bill, Coin }

    public enum Currency { Unknown, Rubl, Dollar, Tenge, MXN, USD }

    public enum DeviceAction { Open, Close, Lock, Unlock, Reset, Dispense, Refund, Empty, EmptyDispenser, DeviceEnable, DeviceDisable, DeviceDispense }

    public enum ErrorType { SystemError, UnhandledException }

    public enum Serializer { Json, Json_WithoutFormatting, Newtonsoft, Xml }
}
