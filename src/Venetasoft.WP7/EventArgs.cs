/*
 * Event argument types for the toolkit: a generic carrier for one value, a string form of it, and
 * debug and error records that carry a type or severity and the layer they come from. All
 * properties are set once, in the constructors. ToString prefixes the message with its type or
 * severity in brackets, e.g. "[Error] Disk full".
 */
using System;

namespace Venetasoft.WP7
{
    public enum DebugInfoType { Info, Informational, Important, Warning, Error }

    public enum SeverityType { Normal, Warning, Error }

    public enum LayerType { All, UDP }

    public class ValueEventArgs<T> : EventArgs
    {
        public T Value { get; private set; }

        public ValueEventArgs(T value)
        {
            Value = value;
        }
    }

    public class StringEventArgs : ValueEventArgs<string>
    {
        public StringEventArgs(string value) : base(value)
        {
        }
    }

    public class DebugInfoEventArgs : EventArgs
    {
        public string Message { get; private set; }
        public DebugInfoType InfoType { get; private set; }
        public LayerType Layer { get; private set; }

        public DebugInfoEventArgs(string message, DebugInfoType infoType = DebugInfoType.Info, LayerType layer = LayerType.All)
        {
            Message = message;
            InfoType = infoType;
            Layer = layer;
        }

        public override string ToString()
        {
            return "[" + InfoType + "] " + Message;
        }
    }

    public class ErrorEventArgs : EventArgs
    {
        public string Message { get; private set; }
        public SeverityType Severity { get; private set; }
        public LayerType Layer { get; private set; }
        /// <summary>
        /// Null when the error was raised from a message rather than from an exception.
        /// </summary>
        public Exception Exception { get; private set; }

        public ErrorEventArgs(string message, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All, Exception exception = null)
        {
            Message = message;
            Severity = severity;
            Layer = layer;
            Exception = exception;
        }

        public override string ToString()
        {
            return "[" + Severity + "] " + Message;
        }
    }
}
