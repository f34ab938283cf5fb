/*
 * Settings for streaming: whether it is enabled, its connection type, and the reply and buffer
 * waits, plus the delay between configuration updates.
 */
using System;
namespace DraleRel
{
    internal interface ISharedConfig
    {
        ConfigConnectionType StreamingConnection
        {
            get;
            set;
        }

        TimeSpan ConfigUpdateDelay
        {
            get;
            set;
        }

        TimeSpan StreamingReplyWait
        {
            get;
            set;
        }

        TimeSpan StreamingBufferWait
        {
            get;
            set;
        }

        Boolean EnableStreaming
        {
            get;
            set;
        }
    }
}
