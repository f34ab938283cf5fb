/*
 * Creates the shared ad object for the DraleRel namespace once per process and returns that same
 * object on later calls. The first call checks that a XAML application exists, fills the
 * namespace's environment from the config, then constructs the instance. Later calls only check
 * that the app id and endpoint match the first ones.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace DraleRel
{
    internal sealed class AdFactory2: IAdFactoryClass
    {

        private static String[] validPluginNames = {};

        /// <summary>
        /// Set by the first successful call and never reset here.
        /// </summary>
        static ZentezaAd instance = null;

        public static ZentezaAd GetInstance([In] string appID)
        {
            return GetInstance(appID, new DraleRelConfig());
        }
        public static ZentezaAd GetInstance([In] string appID, [In] DraleRelConfig config)
        {
            // Reading Application.Current serves as a probe: if it throws, the call fails before
            // anything is registered.
            try
            {
                var currentApp = Application.Current;
            }
            catch (Exception)
            {
                throw new NotSupportedException("DraleRel does not support environments that does not provide XAML framework");
            }

            DraleRelConfig c = config == null ? new DraleRelConfig() : config;
             
            // Falls back to the built-in endpoint when ApiEndpoint is null or lacks a scheme or
            // host.
            Uri endPointURI = c.ApiEndpoint == null || string.IsNullOrEmpty(c.ApiEndpoint.Scheme) || string.IsNullOrEmpty(c.ApiEndpoint.Host) ? 
                new Uri("https://api.adnetwork.example/api/v3") : 
                c.ApiEndpoint;

            string endpoint = endPointURI.OriginalString;

            // A null or empty appID maps to a fixed test id, so a later empty id still matches a
            // first call that was made with an empty id.
            string appIdValue = string.IsNullOrEmpty(appID) ? "zentezaTest" : appID;
            if (instance == null)
            {
                InstanceManager.RegisterNameSpace("DraleRel", new StandardEnvironment());
                InstanceManager.Environment["DraleRel"].EndPoint = endpoint;
                InstanceManager.Environment["DraleRel"].DeviceId.PublisherId = appIdValue;
                InstanceManager.Environment["DraleRel"].IsFatal = c.CleanStart;
                if (c.PluginName != null && validPluginNames.Contains(c.PluginName))
                {
                    InstanceManager.Environment["DraleRel"].PluginName = string.Format("{0}/{1}", c.PluginName, c.PluginVersion);
                }
                instance = new ZentezaAd("DraleRel", c.Age, c.Gender);
            }
            else if (!appIdValue.Equals(InstanceManager.Environment["DraleRel"].DeviceId.PublisherId) || !endpoint.Equals(InstanceManager.Environment["DraleRel"].EndPoint))
            {
                throw new InvalidOperationException("DraleRel already initialized with different AppID and/or EndPoint.");
            }
            return instance;
        }
        
    }
}
