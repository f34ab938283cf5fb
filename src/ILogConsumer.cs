/*
 * Sink that receives each log call with its source type, level and values.
 */
using System;
using DraleRel;
namespace DraleRel
{
    internal interface ILogConsumer
    {
        void Log(Type t, LogLevel level, params object[] values);
    }
}
