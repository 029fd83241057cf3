using OBMENEX.Enums;
using System;

namespace OBMENEX
{
    public class ObmenexException : Exception
    {
        public ErrorType ErrorType { get; }

        public ObmenexException(string message) : this(message, ErrorType.SystemError, null)
        { }

        public ObmenexException(string message, ErrorType errorType, Exception innerException) : base(message, innerException)
        {
            ErrorType = errorType;
        }
    }
}
