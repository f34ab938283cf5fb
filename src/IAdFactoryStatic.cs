/*
 * Declares the static-member interface that AdFactory names in its StaticAttribute. The two
 * GetInstance overloads carry the distinct OverloadAttribute names GetInstance1 and GetInstance2,
 * because Windows Runtime metadata needs a unique name for each overload.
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
    [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::DraleRel.AdFactory))]
    [Windows.Foundation.Metadata.GuidAttribute(0x881fa4e3, 0x15d1, 0x54f2, 111, 205, 94, 238, 191, 121, 211, 8)]
    internal interface IAdFactoryStatic
    {
        [Windows.Foundation.Metadata.OverloadAttribute("GetInstance1")]
        global::DraleRel.ZentezaAd GetInstance([In] string appID);
        [Windows.Foundation.Metadata.OverloadAttribute("GetInstance2")]
        global::DraleRel.ZentezaAd GetInstance([In] string appID, [In] global::DraleRel.DraleRelConfig config);
    }
}
