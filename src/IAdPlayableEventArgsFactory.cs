/*
 * Declares the activation factory interface for AdPlayableEventArgs. ExclusiveTo limits it to that
 * class. Its single method builds the args from one Boolean playable flag, which the args then
 * expose through AdPlayable.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace DraleRel
{
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::DraleRel.AdPlayableEventArgs))]
    [Windows.Foundation.Metadata.GuidAttribute(0xd5b03e45, 0x8c44, 0x598b, 69, 31, 26, 45, 12, 135, 122, 205)]
    internal interface IAdPlayableEventArgsFactory
    {
        global::DraleRel.AdPlayableEventArgs CreateAdPlayableEventArgs([In] bool adPlayable);
    }
}
