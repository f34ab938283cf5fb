/*
 * Declares the Windows Runtime activation factory interface for AdEventArgs. ExclusiveTo limits it
 * to that class. Its single method builds the args from one string id.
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
    [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::DraleRel.AdEventArgs))]
    [Windows.Foundation.Metadata.GuidAttribute(0xd41a7381, 0x6ef6, 0x5ef8, 118, 242, 47, 73, 156, 220, 188, 175)]
    internal interface IAdEventArgsFactory
    {
        global::DraleRel.AdEventArgs CreateAdEventArgs([In] string id);
    }
}
