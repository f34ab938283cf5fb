/*
 * Contract for the shared context through which components reach one another: the network, ad,
 * location and database access, the ad player, device data, shared config, per-type loggers,
 * diagnostics, and app Suspending and Resuming events. It also carries run flags for first start
 * and fatal state, the SDK version, the plugin name, the endpoint, and delays and retry counts.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using System.Threading.Tasks;
using DraleRel;
using Windows.ApplicationModel;
using Windows.UI.Popups;

namespace DraleRel
{
    internal interface IEnvironment
    {
        String NameSpace { get; set; }
        NetworkManager NetworkManager { get; }
        AdManager AdManager { get; }
        /// <summary>
        /// The database is reached only through an awaited call. Tables are typed by DBEntity, so
        /// every stored type must supply index values and a primary key.
        /// </summary>
        Task<DbInstance> GetDbSafeAsync();
        TypedDbTable<T> GetTableSafe<T>() where T : DBEntity;
        IAdPlayer AdPlayer { get; }
        IDeviceInfo DeviceInfo { get; }
        IDeviceId DeviceId { get; }

        Boolean IsFirstStart
        {
            get;
            set;
        }

        Boolean IsFatal
        {
            get;
            set;
        }

        String SDKVersion
        {
            get;
        }

        String PluginName
        {
            get;
            set;
        }

        String EndPoint
        {
            get;
            set;
        }

        NetworkRequest NetworkRequest
        {
            get;
        }


        ISharedConfig Config
        {
            get;
            set;
        }

        event EventHandler<Windows.ApplicationModel.SuspendingEventArgs> Suspending;

        event EventHandler<EventArgs> Resuming;

        EventRegistrationTokenTable<EventHandler<DiagnosticLogEventSource>> Diagnostic { get; }
        IDiagnosticLog GetLogger<T>();
        void Dispose();

        /// <summary>
        /// The three delays are TimeSpan values, one each for backoff, soft errors and hard errors.
        /// The three retry counts below are plain ints split into normal, important and critical.
        /// </summary>
        TimeSpan DelayForBackoff { get; set; }

        TimeSpan DelayForSoftError { get; set; }

        TimeSpan DelayForHardError { get; set; }

        int RetryAttemptsImportant { get; set; }

        int RetryAttemptsNormal { get; set; }

        int RetryAttemptCritical { get; set; }

        TimeSpan LocationUpdateDelay { get; set; }
        ILocationManager LocationManager { get; }
    }
}
