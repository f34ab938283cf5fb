/*
 * Declares the activation factory interface for AdViewEventArgs. It builds the args from a
 * completion flag, the watched time, the total video time and an id. Despite their Millis names,
 * both durations are TimeSpan values, not millisecond counts.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace DraleRel
{
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::DraleRel.AdViewEventArgs))]
    [Windows.Foundation.Metadata.GuidAttribute(0xbf998e47, 0x4539, 0x52d2, 92, 234, 152, 89, 56, 234, 63, 25)]
    internal interface IAdViewEventArgsFactory
    {
        global::DraleRel.AdViewEventArgs CreateAdViewEventArgs([In] bool isCompletedView, [In] TimeSpan watchedMillis, [In] TimeSpan videoDurationMillis, [In] string id);
    }
}
