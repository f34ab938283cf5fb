/*
 * Supplies one namespace's runtime services: flags persisted in local settings, lazily created
 * managers, retry and delay settings, request templates and a per-namespace database folder. It
 * also receives log entries from its Logger instances, formats them and raises them through the
 * Diagnostic token table. A Fatal log sets a persisted flag, and a later database initialization
 * reacts by deleting the namespace's stored files before opening the database. GetDbSafeAsync must
 * complete before GetTableSafe is used, since the table call reads the db field that it sets.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.System.Profile;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using DraleRel.utils;

namespace DraleRel
{
	class StandardEnvironment : IEnvironment, ILogConsumer
	{
		IDiagnosticLog log;
		NetworkManager networkManager;
		AdManager adManager;
		DbInstance db;
		TaskCompletionSource<bool> dbReady;
		ILocationManager locationManager;
		IDeviceInfo deviceInfo;
		IDeviceId deviceId;
		/// <summary>
		/// Guards only the creation of dbReady in GetDbSafeAsync.
		/// </summary>
		object thisLock = new object();

	    public StandardEnvironment()
	    {
            log = GetLogger<StandardEnvironment>();

            // App lifecycle events are re-raised; Resuming gets a fresh EventArgs because the
            // source args are not passed on.
            Application.Current.Resuming += (sender, e) => Resuming?.Invoke(sender, new EventArgs());
            Application.Current.Suspending += (sender, e) => Suspending?.Invoke(sender, e);

            var version = base.GetType().GetTypeInfo().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
            if(version!= null)
            {
                this.SDKVersion = version.Version;
            } else
            {
                this.SDKVersion = "1.0.0.0";
            }
	    }

	    #region ILogConsumer implementation
	    public EventRegistrationTokenTable<EventHandler<DiagnosticLogEventSource>> Diagnostic{get;} = new EventRegistrationTokenTable<EventHandler<DiagnosticLogEventSource>>();

	    public void Log(Type t, LogLevel level, params object[] values)
		{
            // Fatal is persisted per namespace, so a later GetDbSafeAsync wipes stored data even
            // after a restart.
            if(level == LogLevel.Fatal)
            {
                IsFatal = true;
            }
            if( Diagnostic != null)
			{
				try {
                    var message = (string)values[0];
                    Exception exception = null;

                    // values[0] is the format text, a trailing Exception is split off, and the
                    // items between are format arguments. E.g. {"got {0}", 7, ex}: stop drops from
                    // 2 to 1, giving one argument 7, message "got 7" and ex attached. With {"x
                    // {0}", ex} there are no arguments, so the text is left unformatted.
                    if ( values.Length > 1 )
                    {
                        int valuesStart = 1;
                        int valuesStop = values.Length - 1;

                        if ( values[valuesStop] is Exception )
                        {
                            exception = (Exception)values[valuesStop];
                            valuesStop--;
                        }
                        int valuesLength = valuesStop - valuesStart + 1;
                        if ( valuesLength > 0 )
                        {
                            object[] rest = new object[valuesLength];
                            for ( int i = valuesStart, j = 0; i <= valuesStop; i++, j++ )
                                rest[j] = values[i];
                            message = string.Format( message, rest );
                        }
                    }

                    DiagnosticLogEventSource eventArgs = new DiagnosticLogEventSource();
                    eventArgs.Exception = exception;
                    eventArgs.Message = message;
                    eventArgs.Level = level;
                    eventArgs.Type = t;
                    Diagnostic.InvocationList?.Invoke(this, eventArgs);
				} catch(Exception fatal) {
					DiagnosticLogEventSource eventArgs = new DiagnosticLogEventSource();
					eventArgs.Exception = fatal;
					eventArgs.Message = "Log Consumer error";
					eventArgs.Level = LogLevel.Warn;
					eventArgs.Type = typeof(StandardEnvironment);
					Diagnostic.InvocationList?.Invoke(this, eventArgs);
				}
			}
		}
	    #endregion

        #region IEnvironment implementation

        public string NameSpace { get; set; }
		public bool IsFirstStart
		{
			get
			{
				// A missing key counts as first start; otherwise only a stored "1" does, so
				// setting false is what marks the install as seen.
				if (!ApplicationData.Current.LocalSettings.Values.ContainsKey("zenteza_" + NameSpace + "+installed"))
					return true;
				return (string)ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace+"+installed"] == "1";
			}
			set
			{
				ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+installed"] = value ? "1" : "0";
			}
		}

        /// <summary>
        /// Builds a new player on every access, unlike the cached managers below.
        /// </summary>
        public IAdPlayer AdPlayer { get { return new AdPlayer(NameSpace); }}


        public string SDKVersion { get; } = "";
        public string PluginName { get; set; } = "native";

        public event EventHandler<SuspendingEventArgs> Suspending;
        public event EventHandler<EventArgs> Resuming;
        public string EndPoint { get; set; } = "https://api.adnetwork.example/api/v3";
        public ISharedConfig Config{ get; set; } = new SharedConfig();
        public IDeviceInfo DeviceInfo{
            get {
                if (deviceInfo == null)
                {
                    deviceInfo = new DeviceInfo();
                }
                return deviceInfo;
            }
        }

        public IDeviceId DeviceId
        {
            get
            {
                if( deviceId == null)
                {
                    deviceId = new DeviceId();
                }
                return deviceId;
            }
        }
        public NetworkManager NetworkManager{get{
				if (networkManager == null)
				{
					networkManager = new NetworkManager(NameSpace);
					// Created on first access and cached; Concurrency is set to 5 only at
					// creation.
					networkManager.Concurrency = 5;
				}
				return networkManager;
			}
		}

        public AdManager AdManager{get{
				if (adManager == null)
					adManager = new AdManager(NameSpace, EndPoint);
				return adManager;
			}
		}

		public async Task<DbInstance> GetDbSafeAsync()
		{
			bool initialize = false;
			// Only the first caller creates dbReady and runs initialization; concurrent and later
			// callers wait on its task and then read db.
			lock (thisLock)
			{
				if (dbReady == null)
				{
					dbReady = new TaskCompletionSource<bool>();
					initialize = true;
				}
			}
			if (!initialize)
			{
				await dbReady.Task;
				return db;
			}
			try
			{
				var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(NameSpace, CreationCollisionOption.OpenIfExists);

                // After a fatal run, deletes folder items whose names start with NameSpace, then
                // the NameSpace entry inside the Lex.db subfolder. A missing entry is ignored,
                // other failures are logged, and the flag is cleared either way.
                if ( IsFatal )
                {
                    log.Warn("There was fatal error on prev run, going to make full cleanup");
                    try
                    {
                        var items = await folder.GetItemsAsync();
                        foreach ( var item in items )
                        {
                            if ( item.Name.IndexOf( NameSpace ) == 0 )
                                await item.DeleteAsync();
                        }
                        try
                        {
                            var item = await folder.GetItemAsync( "Lex.db" );
                            var storage = await ((StorageFolder)item).GetItemAsync( NameSpace );
                            await storage.DeleteAsync();
						} catch(System.IO.FileNotFoundException)
						{
							// it's ok
						}
					} catch (Exception e)
                    {
                        log.Error("Full cleanup fail", e);
                    }
                    IsFatal = false;
                }


                db = new DbInstance(NameSpace,folder);

                // Each type keys on Id; the named indexes are declared before Initialize opens the
                // database.
                db.Map<AdManager.AdBundle>()
                .Automap(i => i.Id)
                .WithIndex<AdManager.AdBundleState>("State", i => i.Status)
                .WithIndex<DateTime>("BestBefore",i=>i.BestBefore);

                db.Map<AdSession>()
                .Automap(i => i.Id);

                db.Map<NetworkRequest>()
                .Automap(i => i.Id)
                .WithIndex<NetworkRequestState, DateTime>("StateWhen", i => i.State, i => i.When)
                .WithIndex<DateTime>("BestBefore", i => i.BestBefore)
                .WithIndex<String> ("cid1", i=>i.Group);

                db.Initialize();

				// Releases waiting callers only after the database is fully initialized.
				dbReady.SetResult(true);
				return db;
            }
			catch (Exception e)
			{
				// dbReady is never reset, so waiting callers and all later calls see this same
				// failure instead of retrying.
				dbReady.SetException(e);
				throw;
			}
		}

		public int RetryAttemptsNormal  { get; set; } = 3;
		public int RetryAttemptCritical  { get; set; } = 9;
        public int RetryAttemptsImportant { get; set; } = 100;

		public TimeSpan DelayForSoftError { get; set; } = TimeSpan.FromSeconds(30) ;
		public TimeSpan DelayForHardError { get; set; } = TimeSpan.FromMinutes(5);
		public TimeSpan DelayForBackoff { get; set; } = TimeSpan.FromSeconds(3);
		public TimeSpan LocationUpdateDelay { get; set; } = TimeSpan.FromMinutes(15);
		public NetworkRequest NetworkRequest
        {
            get
            {
                // A new request per access, preloaded with headers for client version and plugin,
                // language, CLDR time zone and the URL-encoded app type name.
                var nr = new NetworkRequest();
                nr.Headers.Add("User-agent",$"ZentezaWindows/{SDKVersion};{PluginName}");
                nr.Headers.Add("X-ZENTEZA-LANGUAGE", System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
                nr.Headers.Add("X-ZENTEZA-TIMEZONE", MiscUtils.GetCurrentCLDRTimeZone());
                nr.Headers.Add("X-ZENTEZA-BUNDLE-ID", WebUtility.UrlEncode(Application.Current.GetType().FullName));
                return nr;
            }
        }

		public IDiagnosticLog GetLogger<T> ()
		{
			return new Logger<T> (this);
		}

		public bool IsFatal
		{
			get
			{
				if (!ApplicationData.Current.LocalSettings.Values.ContainsKey("zenteza_" + NameSpace + "+fatal"))
					return false;
				return (string)ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+fatal"] == "1";
			}
			set
			{
				ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+fatal"] = value ? "1" : "0";
			}
		}
		public TypedDbTable<T> GetTableSafe<T>() where T: DBEntity
		{
			// Reads db directly, outside the try, so GetDbSafeAsync must have completed first.
			var table = db.Table<T>();
			try
			{
				var info = table.GetInfo();
				// A data size below the effective size is treated as corruption and routed to the
				// purge path.
				if (info.DataSize < info.EffectiveDataSize)
				{
					throw new Exception("Corrupted file, datasize less than expected");
				}

				table.LoadAll();
				table.Compact();
			} catch (Exception e)
			{
				log.Error("Compact Error (db corrupted?)", e);
				// Any failure in the check, load or compact purges the table, which is still
				// returned.
				table.Purge();
			}

			return table;
		}

		public ILocationManager	LocationManager{get{
				if ( locationManager == null ) {
					locationManager = new LocationManager(NameSpace);
				}
				return locationManager;
			}
		}


		public void Dispose()
		{
            // Only the database is released; when it was never opened, nothing happens.
            db?.Dispose();
		}

		#endregion
	}
}
