using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace DraleRel
{
    //
    // Summary:
    //     Passes to the event handlers of the OnAdEnd event.
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    [Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::DraleRel.IAdViewEventArgsFactory), 17235968)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    public sealed class AdViewEventArgs : IAdViewEventArgsClass, Windows.Foundation.IStringable
    {
        //
        // Summary:
        //     Constructs an AdViewEventArgs.
        //
        // Parameters:
        //   isCompletedView:
        //     A Boolean value indicating whether the ad has played to completion.
        //
        //   watchedMillis:
        //     The time in milliseconds that the ad was played.
        //
        //   videoDurationMillis:
        //     The time in milliseconds of the entire video ad.
        //
        //   id:
        //     The id of the ZentezaAd who received the broadcast.
        public AdViewEventArgs([In] bool isCompletedView, [In] TimeSpan watchedMillis, [In] TimeSpan videoDurationMillis, [In] string id)
        {
            IsCompletedView = isCompletedView;
            WatchedDuration = watchedMillis;
            VideoDuration = videoDurationMillis;
            Id = id;
        }

        public bool IsCompletedView { get; }
        public TimeSpan WatchedDuration { get; }
        public TimeSpan VideoDuration { get; }
        public string Id { get; }

        string Windows.Foundation.IStringable.ToString()
        {
            return base.ToString();
        }
    };
}
