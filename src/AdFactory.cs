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
    //     The Zenteza Ads SDK factory that creates ZentezaAd instances.
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    [Windows.Foundation.Metadata.ActivatableAttribute(17235968)]
    [Windows.Foundation.Metadata.StaticAttribute(typeof(global::DraleRel.IAdFactoryStatic), 17235968)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    public sealed class AdFactory : IAdFactoryClass, Windows.Foundation.IStringable
    {
        public AdFactory() { }
        //
        // Summary:
        //     Creates a Zenteza Ads SDK with the given Zenteza app id and default Zenteza ad configurations.
        //
        // Parameters:
        //   appID:
        //     The Zenteza app id of the ZentezaAd instance.
        //
        // Returns:
        //     The ZentezaAd instance.
        [Windows.Foundation.Metadata.OverloadAttribute("GetInstance1")]
        public static global::DraleRel.ZentezaAd GetInstance([In] string appID)
        {
            return AdFactory2.GetInstance(appID);
        }
        //
        // Summary:
        //     Creates a Zenteza Ads SDK with the given Zenteza app id and the specified DraleRelConfig
        //     instance with Zenteza ad configurations.
        //
        // Parameters:
        //   appID:
        //     The Zenteza app id of the ZentezaAd instance.
        //
        //   config:
        //     A DraleRelConfig instance with the Zenteza ad configurations.
        //
        // Returns:
        //     The ZentezaAd instance.
        [Windows.Foundation.Metadata.OverloadAttribute("GetInstance2")]
        public static global::DraleRel.ZentezaAd GetInstance([In] string appID, [In] global::DraleRel.DraleRelConfig config)
        {
            return AdFactory2.GetInstance(appID, config);
        }

        string Windows.Foundation.IStringable.ToString()
        {
            return base.ToString();
        }
    };
}
