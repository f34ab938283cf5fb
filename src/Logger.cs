namespace DraleRel
{
    class Logger<T>:IDiagnosticLog
    {
        ILogConsumer dst;
        public Logger(ILogConsumer dest)
        {
            this.dst = dest;
        }

        public void Debug(params object[] values)
        {
            this.dst.Log(typeof(T), LogLevel.Debug, values);
        }

        public void Error(params object[] values)
        {
            this.dst.Log(typeof(T), LogLevel.Error, values);
        }

        public void Fatal(params object[] values)
        {
            this.dst.Log(typeof(T), LogLevel.Fatal, values);
        }

        public void Info(params object[] values)
        {
            this.dst.Log(typeof(T), LogLevel.Info, values);
        }

        public void Trace(params object[] values)
        {
            this.dst.Log(typeof(T), LogLevel.Trace, values);
        }

        public void Warn(params object[] values)
        {
            this.dst.Log(typeof(T), LogLevel.Warn, values);
        }
    }
}
