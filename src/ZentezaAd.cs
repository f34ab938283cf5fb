/*
 * Partial declaration of the agile ad class that AdFactory.GetInstance returns. Here it implements
 * IStringable.ToString by falling back to object's ToString, which yields the type's full name.
 */
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.ApplicationModel;
using DraleRel;

namespace DraleRel
{
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    public sealed partial class ZentezaAd : IZentezaAdClass, Windows.Foundation.IStringable
    {
        string Windows.Foundation.IStringable.ToString()
        {
            return base.ToString();
        }
    }
}
