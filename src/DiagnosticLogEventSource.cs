using System;

namespace DraleRel
{
    public sealed class DiagnosticLogEventSource
    {
        public Exception Exception { get; set; }
        public string Message { get; set; }
        public LogLevel Level { get; set; }
        public Type Type { get; set; }
    }
}
