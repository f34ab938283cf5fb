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
    //     Passes to the event handlers of the OnAdPlayableChanged event.
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    [Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::DraleRel.IAdPlayableEventArgsFactory), 17235968)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    public sealed class AdPlayableEventArgs : IAdPlayableEventArgsClass, Windows.Foundation.IStringable
    {
        //
        // Summary:
        //     Constructs an AdPlayableEventArgs.
        //
        // Parameters:
        //   adPlayable:
        //     A Boolean value indicating the state of the local ad (cached ad) availability.
        //     True if the ad is available, false otherwise.
        public AdPlayableEventArgs([In] bool adPlayable)
        {
            this.AdPlayable = adPlayable;
        }

        public bool AdPlayable { get; }

        string Windows.Foundation.IStringable.ToString()
        {
            return base.ToString();
        }
    };
}
