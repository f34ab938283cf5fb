/*
 * Declares the Windows Runtime activation factory interface for AdEndEventArgs. ExclusiveTo limits
 * it to that class. It builds the args from an ad id and a flag saying whether the call-to-action
 * was clicked.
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
    [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::DraleRel.AdEndEventArgs))]
    [Windows.Foundation.Metadata.GuidAttribute(0xe72620db, 0xf7c4, 0x5807, 71, 132, 60, 122, 185, 254, 141, 171)]
    internal interface IAdEndEventArgsFactory
    {
        global::DraleRel.AdEndEventArgs CreateAdEndEventArgs([In] string id, [In] bool callToActionClicked);
    }
}
