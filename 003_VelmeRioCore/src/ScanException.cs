using System;

namespace VelmeRio.Core
{
    /// <summary>A scan or device error, with the kind the user is told about.</summary>
    public class ScanException : Exception
    {
        public ScanErrorKind Kind { get; }

        public ScanException(ScanErrorKind kind, string message, Exception inner = null) : base(message, inner) { Kind = kind; }
    }
}
