using OBMENEX.Enums;
using System;

namespace OBMENEX.Models
{
    public class Response
    {
        public DeviceAction Action { get; set; }
        public bool Successful { get; set; }
        public object[] Params { get; set; }
        public Exception Exception { get; set; }
    }

    public class Response<T> : Response
    {
        public T Result { get; set; }
    }
}
