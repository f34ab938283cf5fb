using System;
using System.Runtime.InteropServices;

namespace DraleRel
{
    internal sealed partial class AdViewEventArgs2 : IAdViewEventArgsClass
    {
        public AdViewEventArgs2([In] bool isCompletedView, [In] TimeSpan watchedMillis, [In] TimeSpan videoDurationMillis, [In] string id)
        {
            IsCompletedView = isCompletedView;
            WatchedDuration = watchedMillis;
            VideoDuration = videoDurationMillis;
            Id = id;
        }
    }
}
