/*
 * Holds the settings a caller passes to AdFactory.GetInstance(appID, config): an API endpoint, a
 * clean-start flag, plugin name and version, and the user's age and gender.
 */
using System;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace DraleRel
{
    //
    // Summary:
    //     The DraleRelConfig instance holds the configuration settings for a DraleRel.
    [Windows.Foundation.Metadata.VersionAttribute(17235968)]
    [Windows.Foundation.Metadata.ActivatableAttribute(17235968)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    public sealed class DraleRelConfig : IDraleRelConfigClass, Windows.Foundation.IStringable
    {
        //
        // Summary:
        //     Constructs a new DraleRelConfig instance with default configurations.
        public DraleRelConfig()
        {
            // Gender is the only property set here. Without it, Gender would start at the enum's
            // zero value, Female, while Age would stay 0 and the Uri and string properties would
            // stay null.
            Gender = Gender.Unknown;
        }

        public Uri ApiEndpoint { get; set; }
        public bool CleanStart { get; set; }
        public string PluginName { get; set; }
        public string PluginVersion { get; set; }
        public int Age { get; set; }
        public Gender Gender { get; set; }

        string Windows.Foundation.IStringable.ToString()
        {
            return base.ToString();
        }
    }
}
