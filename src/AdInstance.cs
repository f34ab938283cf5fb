/*
 * Drives ad playback for one environment key. At construction it registers for app lifecycle,
 * network and ad-availability events, then on a background task loads the session table, restores
 * or schedules remote config, resends stored session reports and completes the ready gate.
 * Playback first tries a streaming ad when the remote config allows it and falls back to a cached
 * bundle, tracking each play as an AdSession linked through SessionToAd by ad id. Player state and
 * click callbacks wait on a per-session gate, update the stored session, and at ad end send the
 * report and raise the public events. Suspending ends every stored session and pauses networking;
 * resuming restarts networking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics.Display;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.Storage;
using DraleRel.utils;

namespace DraleRel
{
    public sealed partial class ZentezaAd : IZentezaAdClass
    {
        /// <summary>
        /// Window content that was showing before the ad page replaced it. It is restored at
        /// AdEnded unless the player reports that the content changed unexpectedly.
        /// </summary>
        UIElement prevView;
        /// <summary>
        /// Maps a player's ad id to its stored session id plus a gate that completes once the
        /// session row is saved. It is always accessed under a lock on the dictionary itself,
        /// because player callbacks and the playback task reach it from different threads.
        /// </summary>
        private Dictionary<string, adSessionInfo> SessionToAd = new Dictionary<string, adSessionInfo>();
        NetworkManager netManager;
        AdManager adManager;
        /// <summary>
        /// Key for every InstanceManager.Environment lookup, and prefix of every request group name
        /// below, so this instance reacts only to results whose group carries its own prefix.
        /// </summary>
        string ns;

        /// <summary>
        /// Per-play link from an ad id to its stored AdSession. ready lets the state and click
        /// handlers wait until the row exists before they load it by Id.
        /// </summary>
        private class adSessionInfo
        {
            public string Id { get; set; }
            public TaskCompletionSource<bool> ready { get; set; }
        }
        /// <summary>
        /// Guards adPlayable and the forwarding of Diagnostic handlers.
        /// </summary>
        private object objectLock = new object();
        /// <summary>
        /// Startup gate: it is set to true once background initialization succeeds and false if
        /// initialization throws. Playback, availability checks and suspension all await it and
        /// give up on false.
        /// </summary>
        private TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
        /// <summary>
        /// TPAT name to config name map
        /// </summary>
        static readonly Dictionary<TPATEventArgs.TPATname, string> TPATMap = new Dictionary<TPATEventArgs.TPATname, string> {
        {TPATEventArgs.TPATname.mute, "mute"},
        {TPATEventArgs.TPATname.unmute, "unmute"},
        {TPATEventArgs.TPATname.video_close, "video_close"},
        {TPATEventArgs.TPATname.postroll_click, "postroll_click" },
        {TPATEventArgs.TPATname.postroll_view, "postroll_view" },
        {TPATEventArgs.TPATname.play_percentage, "play_percentage" }
        };
        // fired when state adPlayable changed
        public event EventHandler<AdPlayableEventArgs> OnAdPlayableChanged;
        /// <summary>
        /// Raised on a thread-pool task the first time a session reaches PlayingVideo while no play
        /// duration is recorded yet, so replays do not raise it again.
        /// </summary>
        public event EventHandler<AdEventArgs> OnAdStart;
        /// <summary>
        /// Raised on a thread-pool task at AdEnded, carrying whether the stored clicks include
        /// "download" or "cta".
        /// </summary>
        public event EventHandler<AdEndEventArgs> OnAdEnd;
        /// <summary>
        /// Raised at AdEnded, carrying whether the longest recorded play exceeded 80% of the ad
        /// duration.
        /// </summary>
        public event EventHandler<AdViewEventArgs> OnVideoView;
        private EventRegistrationTokenTable<EventHandler<object>> _changed = new EventRegistrationTokenTable<EventHandler<object>>();
        /// <summary>
        /// Earliest time the availability handler may re-check and set AdPlayable after new ads
        /// arrive. MinValue means there is no wait until an ended ad supplies a delay.
        /// </summary>
        private DateTime nextPlayTime = DateTime.MinValue;

        /// <summary>
        /// Raises when Diagnostic Info become avaible.
        /// </summary>
        public event EventHandler<DiagnosticLogEventSource> Diagnostic
        {
            // Handlers are not kept on this object; they are forwarded to the Diagnostic source of
            // the environment entry for ns, under objectLock.
            add
            {
                lock (objectLock)
                {                    
                    InstanceManager.Environment[ns].Diagnostic.AddEventHandler(value);
                }
            }
            remove
            {
                lock (objectLock)
                {
                    InstanceManager.Environment[ns].Diagnostic.RemoveEventHandler(value);
                }
            }
        }

        /// <summary>
        /// Click event name to json API
        /// </summary>
        static readonly Dictionary<AdClickedEventArgs.ButtonAction, string> clickMap = new Dictionary<AdClickedEventArgs.ButtonAction, string> {
            { AdClickedEventArgs.ButtonAction.Close, "close"},
            { AdClickedEventArgs.ButtonAction.Download, "download" },
            { AdClickedEventArgs.ButtonAction.Replay, "replay" },
            { AdClickedEventArgs.ButtonAction.CTA, "cta" }
        };

        /// <summary>
        /// User action event name to json API
        /// </summary>
        static readonly Dictionary<AdClickedEventArgs.ButtonAction, string> userActionMap = new Dictionary<AdClickedEventArgs.ButtonAction, string> {
            { AdClickedEventArgs.ButtonAction.Close, "close"},
            { AdClickedEventArgs.ButtonAction.Download, "download" },
            { AdClickedEventArgs.ButtonAction.Replay, "replay" },
            { AdClickedEventArgs.ButtonAction.CTA, "cta" },
            { AdClickedEventArgs.ButtonAction.Back, "back"},
            { AdClickedEventArgs.ButtonAction.Mute, "mute"},
            { AdClickedEventArgs.ButtonAction.UnMute, "un-mute"}
        };

        /// <summary>
        /// Logger obtained from the environment as the first step of the constructor, before
        /// anything else uses it.
        /// </summary>
        IDiagnosticLog Log;

        /// <summary>
        /// Group names for each request kind, built once in the constructor as ns plus a suffix.
        /// NetManager_RequestComplete and the streaming result handler compare result groups
        /// against them.
        /// </summary>
        string nsNewRequest;
        string nsConfig;
        string nsTPAT;
        string nsRequestStreamingAd;
        string nsReportAd;
        string nsSessionStart;
        string nsSessionEnd;
        /// <summary>
        /// Stores age and gender for the demo[age] and demo[gender] report fields. An age of 0 or
        /// below, or Gender.Unknown, leaves the matching field out.
        /// </summary>
        internal ZentezaAd(string ns, int age, Gender gender) : this(ns)
        {
            this.age = age;
            this.gender = gender;
        }

        /// <summary>
        /// Serializes the isPlaying check-and-set so that only one PlayAdImpl call proceeds at a
        /// time.
        /// </summary>
        object playLock = new object();
        /// <summary>
        /// Subscribes to environment events synchronously, then does all I/O on a thread-pool task
        /// so construction returns at once. Callers see completion only through the ready gate.
        /// </summary>
        internal ZentezaAd(string ns) {
            Log = InstanceManager.Environment[ns].GetLogger<ZentezaAd>();
            this.ns = ns;
            nsNewRequest = ns + "_sdk_new";
            nsConfig = ns + "_sdk_config";
            nsTPAT = ns + "_sdk_tpat";
            nsRequestStreamingAd = ns + "_sdk_request_streaming_ad";
            nsReportAd = ns + "_sdk_report_ad";
            nsSessionStart = ns + "_sdk_session_start";
            nsSessionEnd = ns + "_sdk_session_end";
            InstanceManager.Environment[ns].Resuming += DraleRel_Resuming;
            InstanceManager.Environment[ns].Suspending += DraleRel_Suspending;
            netManager = InstanceManager.Environment[ns].NetworkManager;                                                                                       
            netManager.RequestComplete += NetManager_RequestComplete;
            adManager = InstanceManager.Environment[ns].AdManager;
            adManager.AdAvailability += AdManager_AdAvailability;
            locationManager = InstanceManager.Environment[ns].LocationManager;
            // Any exception in this block completes ready with false, which makes PlayAdImpl
            // return null and makes the other gated handlers skip their work.
            Task.Run(async () =>
            {
                Log.Info($"Library: {this.GetType().GetTypeInfo().Assembly.FullName}");

                try {
                    db = await InstanceManager.Environment[ns].GetDbSafeAsync();
                    sessions = InstanceManager.Environment[ns].GetTableSafe<AdSession>();
                    // The /new request is queued only while the environment reports a first start.
                    // NetManager_RequestComplete clears that flag once the request's result is
                    // DONE.
                    if (InstanceManager.Environment[ns].IsFirstStart)
                    {
                        var reqnew = InstanceManager.Environment[ns].NetworkRequest;
                        reqnew.Query.Merge(InstanceManager.Environment[ns].DeviceId.AsQuery());
                        reqnew.Method = NetworkRequestMethod.POSTJSON;
                        reqnew.Url = InstanceManager.Environment[ns].EndPoint + "/new";
                        reqnew.RetryCount = 5;
                        reqnew.Group = nsNewRequest;
                        reqnew.ExpectedContentType = NetworkResultContentType.JSON;
                        await netManager.AddRequestAsync(reqnew);
                    }

                    // An active request in the config group means a refresh is already scheduled.
                    // Its Cid2 carries the last applied config text, so reapplying it restores the
                    // settings without a network round trip.
                    var activeconfigrequests = await netManager.FindActiveRequestsByCidsAsync(nsConfig, null, null);

                    // With no scheduled config request, the current Config is kept and a fetch is
                    // queued with zero delay.
                    if (activeconfigrequests.Count == 0)
                    {
                        Log.Trace("Using default config, requesting new");
                        RequestConfig(TimeSpan.Zero, null);
                    }
                    else
                    {
                        var pr = await netManager.GetRequestAsync(activeconfigrequests[0]);
                        try
                        {
                            Log.Trace("Using previos config, next update is on {0}", pr.When);
                            // ApplyConfig throws on malformed text before it touches Config, so
                            // the catch keeps the current config and moves the pending refresh to
                            // now.
                            ApplyConfig(pr.Cid2);
                        }
                        catch (Exception)
                        {
                            // corrupted, rerequest now
                            Log.Trace("Error applying previos config, reschedulling config to now");
                            await netManager.RescheduleRequestAsync(activeconfigrequests[0], DateTime.Now);
                        }

                    }
                    // Rows still in the table were never deleted by a successful SendAdReport, so
                    // they are reported here. SendAdReport deletes each row after queueing its
                    // request.
                    var unsentreports = await sessions.LoadAllAsync();
                    foreach (var us in unsentreports)
                    {
                        await SendAdReport(us);
                    }
                    // Set before ready completes, so the first callers awaiting the gate see the
                    // current availability.
                    AdPlayable = await adManager.isAdAvailableAsync();
                    ready.SetResult(true);
                } catch(Exception e) {
                    ready.SetResult(false);
                    Log.Fatal("AdManager startup", e);
                }
            });

        }

        /// <summary>
        /// Re-evaluates AdPlayable on every availability change, but only after startup has
        /// succeeded.
        /// </summary>
        private void AdManager_AdAvailability(object sender, AdManager.AdAvailaibilityEvent e)
        {

            Task.Run(async () =>
            {
                if (await ready.Task)
                {
                    // When ads are counted, the check is postponed until nextPlayTime. For
                    // example, if an ad ended with a delay of 30 seconds and this event arrives 10
                    // seconds later, the handler waits about 20 seconds before AdPlayable can turn
                    // true.
                    if (e.Count > 0)
                    {
                        DateTime now = DateTime.Now;
                        if (now < nextPlayTime)
                        {
                            await Task.Delay(nextPlayTime - now);
                        }

                        AdPlayable = await adManager.isAdAvailableAsync();
                    }
                    else
                    {
                        // With no ads counted, the check runs at once so AdPlayable can drop to
                        // false without waiting.
                        this.AdPlayable = await adManager.isAdAvailableAsync();
                    }
                }
            });
        }

        /// <summary>
        /// Database, session table and location manager for this key. The first two are assigned
        /// during startup before ready completes; playback and the player handlers reach them only
        /// after passing that gate.
        /// </summary>
        DbInstance db;
        TypedDbTable<AdSession> sessions;
        ILocationManager locationManager;
        /// <summary>
        /// Set by the suspend handler and cleared on resume. The suspend task checks it before
        /// pausing the network, so a resume that arrives in between leaves networking running.
        /// </summary>
        private bool Suspending = false;

        #region AdPlayer
        /// <summary>
        /// Start playback of ad
        /// </summary>
        /// <param name="config"><see cref="AdConfig"/> object </param>
        /// <returns>id of playing ad</returns>
        public IAsyncOperation<string> PlayAdAsync(AdConfig config)
        {
            // Wraps the task-based implementation as a WinRT IAsyncOperation. It resolves to the
            // played ad's id, or to null when nothing was played.
            return PlayAdImpl(config).AsAsyncOperation();
        }

        /// <summary>
        /// Returns null without playing when startup failed, another play is in progress, neither a
        /// streaming nor a cached ad is available, the ad ends before reaching PlayingVideo, or an
        /// exception is thrown. On success it sets AdPlayable to false and returns the ad id.
        /// </summary>
        async Task<string> PlayAdImpl(AdConfig config) {
            
            if (!await ready.Task)
            {
                return null;
            }
            // Checking and setting isPlaying under playLock makes a second concurrent call return
            // null instead of creating another player.
            lock (playLock)
            {
                if (isPlaying)
                {

                    return null;
                }
                isPlaying = true;
            }

            try
            {
                // A null config is replaced by a default AdConfig, so the option reads below need
                // no null checks.
                if (config == null)
                {
                    config = new AdConfig();
                }
                // Both orientation values are captured on the UI thread before the player is
                // created. disposePlayer writes them back to AutoRotationPreferences.
                var curOrientation = Windows.Graphics.Display.DisplayOrientations.None;
                var origOrientation = Windows.Graphics.Display.DisplayOrientations.None;
                IAdPlayer player = null;

                // Builds a player from the environment and copies the per-call options onto it;
                // Muted is the inverse of SoundEnabled. It is invoked on the UI thread by the
                // action further down.
                Func<IAdPlayer> getPlayer = ()=>
                {
                    var newPlayer = InstanceManager.Environment[ns].AdPlayer;
                    newPlayer.DisplayOrientation = config.Orientation;
                    newPlayer.Incentivized = config.Incentivized;
                    newPlayer.Muted = !config.SoundEnabled;
                    newPlayer.IncentivizedDialogTitle = config.IncentivizedDialogTitle;
                    newPlayer.IncentivizedDialogBody = config.IncentivizedDialogBody;
                    newPlayer.IncentivizedDialogCloseButton = config.IncentivizedDialogCloseButton;
                    newPlayer.IncentivizedDialogContinueButton = config.IncentivizedDialogContinueButton;
                    newPlayer.BackButtonImmediatelyEnabled = config.BackButtonImmediatelyEnabled;
                    return newPlayer;
                };

                // Releases the player, shows the phone status bar again where the phone contract
                // exists, restores rotation preferences and clears isPlaying so the next
                // PlayAdImpl call may proceed.
                Func<Task> disposePlayer = async () =>
                {
                    if (player != null)
                    {
                        player.Dispose();
                        player = null;
                    }
                    if (ApiInformation.IsApiContractPresent("Windows.Phone.PhoneContract", 1))
                    {
                        await StatusBar.GetForCurrentView().ShowAsync();
                    }
                    DisplayInformation.AutoRotationPreferences = curOrientation;
                    DisplayInformation.AutoRotationPreferences = origOrientation;
                    GC.Collect();
                    this.isPlaying = false;
                };

                AdManager am = InstanceManager.Environment[ns].AdManager;
                // The inner function resolves to the bundle that actually reached PlayingVideo, or
                // to null. Its locals tie the player callbacks to the streaming and cached paths.
                AdManager.AdBundle adToPlay = await new Func<Task<AdManager.AdBundle>>(async () =>
                {
                    // Completed with player.Ad when playback reaches PlayingVideo, or with null if
                    // the ad ends first. It is awaited near the end to decide the result.
                    TaskCompletionSource<AdManager.AdBundle> beginShowAd = new TaskCompletionSource<AdManager.AdBundle>();
                    // Non-null only while a streaming bundle is buffering; during that time
                    // VideoLoadComplete or AdFailed completes it instead of starting playback.
                    // When it is null, VideoLoadComplete starts playback directly, as for cached
                    // bundles.
                    TaskCompletionSource<bool> bufferingComplete = null;
                    // Starts true, so every path that does not reach a successful streaming start
                    // falls back to the cached bundle.
                    var streamingAdFailed = true;
                    AdManager.AdBundle cachedAd = null;
                    var session = new AdSession();

                    // Registers the session under the player's current ad id before playback
                    // starts, so state callbacks can find it. The gate it creates completes only
                    // after the session is saved, and playback itself is started on the UI thread.
                    Func<Task> beginPlayAd = () =>
                    {
                        lock (SessionToAd)
                        {
                            SessionToAd[player.Ad.Id] = new adSessionInfo
                            {
                                Id = session.Id,
                                ready = new TaskCompletionSource<bool>()
                            };
                        }
                        return new Action(() => { player.PlayAd(); }).ExecuteInUIThreadAsync();
                    };

                    // Swaps the window content to the player page and loads the bundle, all on the
                    // UI thread. The async lambda becomes an async void Action, so
                    // ExecuteInUIThreadAsync cannot wait for its inner awaits; done carries the
                    // completion back instead.
                    Func<AdManager.AdBundle, Task> showBundle = async (adBundle) =>
                    {
                        var done = new TaskCompletionSource<bool>();
                        await new Action(async () =>
                        {
                            if (ApiInformation.IsApiContractPresent("Windows.Phone.PhoneContract", 1))
                            {
                                await StatusBar.GetForCurrentView().HideAsync();
                            }

                            // Content is swapped only when the page is not already showing. The
                            // previous content is kept in prevView and restored at AdEnded.
                            if (MiscUtils.CurrentContent != player.Page)
                            {
                                var loaded = new TaskCompletionSource<bool>();
                                // Waits for the page's Loaded event before calling LoadAd; a null
                                // page counts as loaded at once.
                                if (player.Page != null)
                                {
                                    player.Page.Loaded += (s, arg) =>
                                    {
                                        loaded.SetResult(true);
                                    };
                                }
                                else
                                {
                                    loaded.SetResult(true);
                                }

                                prevView = MiscUtils.CurrentContent;
                                MiscUtils.CurrentContent = player.Page;

                                await loaded.Task;
                            }

                            await player.LoadAd(adBundle);
                            done.SetResult(true);
                        }).ExecuteInUIThreadAsync();
                        await done.Task;
                    };

                    // Orientation reads and player creation run on the UI thread because they
                    // touch view objects.
                    await new Action(() =>
                    {
                        curOrientation = DisplayInformation.GetForCurrentView().CurrentOrientation;
                        origOrientation = DisplayInformation.AutoRotationPreferences;
                        player = getPlayer();
                    }).ExecuteInUIThreadAsync();

                    // Attaches the shared TPAT, click and state handlers. The inline handler below
                    // drives this call's streaming and cached flow, while OnStateChanged does the
                    // session bookkeeping.
                    player.OnTPAT += OnTPAT;
                    player.OnCTAClicked += OnCtaClicked;
                    // Each volume change is copied into the environment's DeviceInfo.
                    player.OnVolumeChange += (s, args) =>
                    {
                        InstanceManager.Environment[ns].DeviceInfo.Volume = player.Volume;
                    };
                    player.OnStateChanged += async (sender, arg) =>
                    {
                        // An AdFailed while streaming is still buffering completes
                        // bufferingComplete early. The buffer wait then ends, and IsAdBroken
                        // decides whether to fall back to the cached bundle.
                        if (arg.State == AdPlayerStateEventArgs.AdPlayerState.AdFailed && bufferingComplete != null && !bufferingComplete.Task.IsCompleted)
                        {
                            bufferingComplete.SetResult(true);
                            return;
                        }
                        // On AdEnded, the previous content is restored and the player is disposed
                        // on the UI thread. If the ad never reached PlayingVideo, beginShowAd
                        // resolves to null, so PlayAdImpl returns null.
                        if (arg.State == AdPlayerStateEventArgs.AdPlayerState.AdEnded)
                        {
                            await new Action(() =>
                            {
                                if (!player.endUnexpectedly)
                                {
                                    MiscUtils.CurrentContent = prevView;
                                }
                                else
                                {
                                    Log.Warn("Window content changed unexpectedly");
                                }
                                disposePlayer();
                            }).ExecuteInUIThreadAsync();
                            if (!beginShowAd.Task.IsCompleted)
                            {
                                beginShowAd.SetResult(null);
                            }
                        }
                        else if (arg.State == AdPlayerStateEventArgs.AdPlayerState.VideoLoadComplete)
                        {
                            // In streaming mode, load completion only signals the buffer wait; in
                            // cached mode, it starts playback.
                            if (bufferingComplete != null)
                            {
                                if (!bufferingComplete.Task.IsCompleted)
                                {
                                    bufferingComplete.SetResult(true);
                                }
                            }
                            else
                            {
                                await beginPlayAd();
                            }
                        }
                        else if (arg.State == AdPlayerStateEventArgs.AdPlayerState.PlayingVideo && !beginShowAd.Task.IsCompleted)
                        {
                            // The first PlayingVideo marks the ad as shown. Later PlayingVideo
                            // events, such as replays, find the task already complete.
                            beginShowAd.SetResult(player.Ad);
                        }
                    };
                    player.OnStateChanged += OnStateChanged;

                    // A cached bundle is fetched up front even when streaming is tried. It serves
                    // as the fallback and supplies the campaign id sent with the streaming
                    // request.
                    if (await am.isAdAvailableAsync())
                    {
                        cachedAd = await am.GetBundleToPlayAsync();
                    }

                    var sharedConfig = InstanceManager.Environment[ns].Config;

                    // Streaming is tried only when the config enables it, both waits are positive,
                    // and the device is on WIFI or the config allows any connection. For example,
                    // a config with connection "wifi" on a device reporting another connection
                    // type goes straight to the cached bundle.
                    if (sharedConfig.EnableStreaming && sharedConfig.StreamingBufferWait.TotalMilliseconds > 0 &&
                        sharedConfig.StreamingReplyWait.TotalMilliseconds > 0 &&
                        (InstanceManager.Environment[ns].DeviceInfo.ConnectionType == ConfigConnectionType.WIFI ||
                            sharedConfig.StreamingConnection == ConfigConnectionType.OTHER)
                        )
                    {
                        var req = InstanceManager.Environment[ns].NetworkRequest;
                        req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
                        req.Data.Merge(InstanceManager.Environment[ns].DeviceInfo.AsUrlPost());
                        if (cachedAd != null)
                        {
                            // The cached bundle's RequestAd JSON supplies the campaign field,
                            // which is sent as campaignId.
                            var rjson = JsonValue.Parse(cachedAd.RequestAd).GetObject();
                            req.Data.Add("campaignId", rjson.GetNamedString("campaign"));
                        }

                        if (!string.IsNullOrEmpty(config.Placement))
                        {
                            req.Data.Add("placement", config.Placement);
                        }
                        if (!string.IsNullOrEmpty(config.UserId))
                        {
                            req.Data.Add("user", config.UserId);
                        }
                        // Extra slots 0 to 7 are sent as extraInfo[extra1] through
                        // extraInfo[extra8]; null or empty slots are omitted.
                        for (int i = 1; i <= 8; i++)
                        {
                            if (!string.IsNullOrEmpty(config.Extra[i - 1]))
                            {
                                req.Data.Add($"extraInfo[extra{i.ToString()}]", config.Extra[i - 1]);
                            }
                        }
                        req.Data.Add("incentivized", config.Incentivized.ToString());
                        req.Url = InstanceManager.Environment[ns].EndPoint + "/requestStreamingAd";
                        req.Method = NetworkRequestMethod.POSTJSON;
                        req.RetryCount = 1;
                        // BestBefore limits the request to StreamingReplyWait from now, with a
                        // retry count of one. Any result other than DONE falls back to cached
                        // playback.
                        req.BestBefore = DateTime.Now + InstanceManager.Environment[ns].Config.StreamingReplyWait;
                        req.Group = nsRequestStreamingAd;
                        // A fresh Guid as Cid lets the handler below match only this request's
                        // result among all results in the streaming group.
                        req.Cid = Guid.NewGuid().ToString();
                        req.ExpectedContentType = NetworkResultContentType.JSON;

                        var streamingRequest = new TaskCompletionSource<NetworkResult>();
                        // Completes streamingRequest only for the matching result. It is attached
                        // before the request is queued, so a fast reply is not missed, and
                        // detached in the finally block.
                        EventHandler<NetworkResult> streamingResultHandler = (source, response) =>
                        {
                            if (response.Group == nsRequestStreamingAd && response.Cid == req.Cid)
                            {
                                streamingRequest.SetResult(response);
                            }
                        };

                        try
                        {
                            try
                            {
                                netManager.RequestComplete += streamingResultHandler;
                                await netManager.AddRequestAsync(req);
                                await streamingRequest.Task;
                                NetworkResult ar = streamingRequest.Task.Result;

                                if (ar.Result == NetworkResultStatus.DONE)
                                {
                                    var rjson = JsonValue.Parse(ar.Data).GetObject();
                                    bool shouldStream = false;
                                    // The ad streams only when shouldStream is present and true;
                                    // otherwise the cached path runs.
                                    if (rjson.TryGetNamedValue<bool>("shouldStream", out shouldStream, false) & shouldStream)
                                    {
                                        // Builds a READY bundle whose only part is the stream url,
                                        // with RequestAd holding the whole reply. SendAdReport and
                                        // OnTPAT can then read campaign, url, app_id and tpat from
                                        // it just as they do for cached ads.
                                        var bundle = new AdManager.AdBundle();
                                        bundle.Id = rjson.GetNamedString("id");
                                        bundle.PartsReady.Add("url", rjson.GetNamedString("url"));
                                        bundle.Status = AdManager.AdBundleState.READY;
                                        bundle.BestBefore = rjson.GetNamedValue<double>("expiry").ConvertFromTimestamp();
                                        bundle.RequestAd = ar.Data;
                                        // An expired reply throws here; the inner catch logs it
                                        // and streamingAdFailed stays true, so the cached ad
                                        // plays.
                                        if (bundle.BestBefore <= DateTime.Now)
                                        {
                                            throw new Exception("Received expired streaming ad. Ignore it");
                                        }
                                        // Setting bufferingComplete before showBundle makes the
                                        // player's VideoLoadComplete complete the wait instead of
                                        // starting playback.
                                        bufferingComplete = new TaskCompletionSource<bool>();

                                        await showBundle(bundle);
                                        // Blocks a pool thread until buffering completes or
                                        // StreamingBufferWait passes. WaitAny returns index 0 only
                                        // when bufferingComplete finished first, which is the only
                                        // case that sets streamingAdFailed to false.
                                        await Task.Run(() => { streamingAdFailed = (Task.WaitAny(new Task[] { bufferingComplete.Task, Task.Delay(InstanceManager.Environment[ns].Config.StreamingBufferWait) }) != 0); });
                                        // A completed buffer can also come from AdFailed, so
                                        // IsAdBroken is checked before playing.
                                        if (!streamingAdFailed && !player.IsAdBroken)
                                        {
                                            Log.Trace("Playing streaming ad");
                                            await beginPlayAd();
                                        }
                                        else
                                        {
                                            Log.Trace("Streaming playback start timeout, continue cached");
                                            streamingAdFailed = true;
                                            // Clearing bufferingComplete before aborting puts the
                                            // flow back in cached mode, where the next
                                            // VideoLoadComplete starts playback directly.
                                            bufferingComplete = null;
                                            await new Action(() => { player.AbortLoadAd(); }).ExecuteInUIThreadAsync();
                                        }
                                    }
                                    else
                                    {
                                        Log.Trace("shouldStream is not present, null or false, continue cached");
                                    }

                                }
                                else
                                {
                                    Log.Trace("requestStreamingAd timeout or error, continue cached");
                                }
                            }
                            catch (Exception e1)
                            {
                                Log.Error("Request streaming ad", e1);
                            }
                        }
                        finally
                        {
                            netManager.RequestComplete -= streamingResultHandler;
                        }
                    }
                    else
                    {
                        streamingAdFailed = true;
                    }

                    // The cached path loads through showBundle. Playback then starts from the
                    // VideoLoadComplete handler, since bufferingComplete is null.
                    if (streamingAdFailed)
                    {
                        if (cachedAd != null)
                        {
                            Log.Trace("Playing cached ad");
                            streamingAdFailed = false;
                            await showBundle(cachedAd);
                        }
                        else
                        {
                            Log.Trace("No valid ads are available, can't play");
                            // With nothing to play, the player is disposed, which also clears
                            // isPlaying.
                            await new Action(() => { disposePlayer(); }).ExecuteInUIThreadAsync();
                            return null;
                        }
                    }

                    // Waits until the ad either reaches PlayingVideo or ends.
                    var shownAd = await beginShowAd.Task;
                    if (shownAd == null)
                    {
                        return null;
                    }

                    // The session is filled in and saved only after the ad has started. Its first
                    // PlaysStart entry is added here, so the first PlayingVideo seen by
                    // OnStateChanged finds one start and zero durations and adds no second start.
                    session.PlaysStart.Add(DateTime.Now);
                    session.AdDuration = player.VideoLength;
                    session.AdData = shownAd.RequestAd;
                    session.ReadyIn = shownAd.ReadyIn;
                    // Extras are stored under keys "1" to "8", which SendAdReport turns into
                    // extraInfo[extra1] and so on.
                    for (int i = 1; i <= 8; i++)
                    {
                        if (!string.IsNullOrEmpty(config.Extra[i - 1]))
                        {
                            session.ExtraInfo.Add(i.ToString(), config.Extra[i - 1]);
                        }
                    }
                    session.Placement = config.Placement;
                    session.User = config.UserId;
                    session.Incentivized = config.Incentivized;

                    // Saving before the gate completes ensures that handlers waiting on ready can
                    // load the row by its Id.
                    await db.BulkWriteAsync(() =>
                    {
                        sessions.Save(session);
                    });
                    lock (SessionToAd)
                    {
                        // Releases OnStateChanged and OnCtaClicked calls already waiting on this
                        // ad id.
                        SessionToAd[shownAd.Id].ready.SetResult(true);
                    }
                    // The sessionStart request is queued without awaiting, so the result returns
                    // without waiting on the network queue.
                    Task.Run(async () =>
                    {
                        var req = InstanceManager.Environment[ns].NetworkRequest;
                        req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
                        req.Url = InstanceManager.Environment[ns].EndPoint + "/sessionStart";
                        req.Method = NetworkRequestMethod.POSTJSON;
                        req.Group = nsSessionStart;
                        req.Data.Add("start", session.StartTime.ConvertToTimestamp().ToString());
                        await netManager.AddRequestAsync(req);
                    });
                    return shownAd;
                })();

                // A shown ad sets AdPlayable to false and returns its id. In the null case,
                // isPlaying is cleared so a later call can start.
                if (adToPlay != null)
                {
                    AdPlayable = false;
                    return adToPlay.Id;
                }
                isPlaying = false;
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from setup or from the inner flow is logged and reported as null,
                // and isPlaying is cleared so later calls are not blocked.
                Log.Error("PlayAd", ex);
                isPlaying = false;
                return null;
            }
        }
        
        /// <summary>
        /// Demographics set by the three-argument constructor. Otherwise age stays 0, which
        /// SendAdReport treats as absent.
        /// </summary>
        int age;
        Gender gender = Gender.Unknown;
        #endregion

        /// <summary>
        /// Set under playLock in PlayAdImpl; cleared by disposePlayer and by PlayAdImpl's null and
        /// error paths.
        /// </summary>
        bool isPlaying = false;

        /// <summary>
        /// Does session bookkeeping for every player state except loading, load-complete and idle,
        /// which only drive the flow inside PlayAdImpl. As an async void handler, it catches and
        /// logs its own failures after the gate.
        /// </summary>
        async void OnStateChanged(object sender, AdPlayerStateEventArgs e)
        {
            if (e.State == AdPlayerStateEventArgs.AdPlayerState.LoadingVideo || e.State == AdPlayerStateEventArgs.AdPlayerState.VideoLoadComplete || e.State == AdPlayerStateEventArgs.AdPlayerState.Idle)
            {

            }
            else
            {

                var player = (IAdPlayer)sender;
                string adid = player.Ad.Id;
                adSessionInfo sessionInfo = null;
                String adseen = null;
                
                // A failed non-streaming ad is passed to NotifyAdIsSeen and availability is
                // re-fired; streaming ads skip this.
                if (e.State == AdPlayerStateEventArgs.AdPlayerState.AdFailed)
                {
                    Log.Warn("Can not play ad.");
                    if (!player.IsStreaming)
                    {
                        await adManager.NotifyAdIsSeen(adid);
                        adManager.FireAdAvailabilityChanges();
                    }
                }

                // Broken ads get no session updates.
                if (!player.IsAdBroken)
                {
                    lock (SessionToAd)
                    {
                        if (SessionToAd.ContainsKey(adid))
                        {
                            sessionInfo = SessionToAd[adid];
                        }
                    }
                    if (sessionInfo != null)
                    {
                        AdSession session = null;
                        // Runs inside one bulk write after the gate opens. It reloads the session
                        // by Id each time, so updates saved by other handlers are seen.
                        Action updateSession = () =>
                        {
                            session = sessions.LoadByKey<string>(sessionInfo.Id);
                            switch (e.State)
                            {
                                case AdPlayerStateEventArgs.AdPlayerState.PlayingVideo:
                                    // Adds a start only when every earlier start already has a
                                    // duration. After the initial save (1 start, 0 durations), the
                                    // first PlayingVideo adds nothing and raises OnAdStart. After
                                    // VideoEnded (1 start, 1 duration), a replay adds a second
                                    // start and raises no OnAdStart, because durations is not
                                    // empty.
                                    if (session.PlaysStart.Count <= session.PlaysDuration.Count)
                                    {
                                        session.PlaysStart.Add(DateTime.Now);
                                        sessions.Save(session);
                                    }
                                    if (OnAdStart != null && session.PlaysDuration.Count == 0)
                                    {
                                        Log.Trace($"Raising event OnAdStart(Id: {adid})");                                            
                                        Task.Run(() =>
                                        {
                                            OnAdStart(this, new AdEventArgs(adid));
                                        });
                                        this.AdPlayable = false;
                                    }
                                    break;
                                // Records the watched time the player reports, paired with the
                                // latest start.
                                case AdPlayerStateEventArgs.AdPlayerState.VideoEnded:
                                    if (session.PlaysStart.Count > 0)
                                    {
                                        session.PlaysDuration.Add(player.VideoWatchedTime);
                                        sessions.Save(session);                                           
                                    }
                                    break;
                                // AdEnded stamps EndTime, reads the next-play delay, forgets the
                                // ad id and raises the view and end events. Setting adseen
                                // triggers the report once the bulk write finishes.
                                case AdPlayerStateEventArgs.AdPlayerState.AdEnded:
                                    adseen = player.Ad.Id;
                                    session.EndTime = DateTime.Now;
                                    sessions.Save(session);

                                    try
                                    {
                                        var jd = JsonValue.Parse(player.Ad.RequestAd).GetObject();
                                        double delay;
                                        // delay is in seconds from the ad's JSON and is clamped to
                                        // 0 to 24 hours: -5 becomes 0, and 90000 (25 hours)
                                        // becomes 24 hours. nextPlayTime then postpones AdPlayable
                                        // in the availability handler.
                                        if (jd.TryGetNamedValue<double>("delay", out delay, 0))
                                        {
                                            var delayt = TimeSpan.FromSeconds(delay);
                                            if (delayt.TotalMilliseconds < 0)
                                            {
                                                Log.Warn("Sleep before next play is lower than 0. Replaced to 0s");
                                                delayt = TimeSpan.Zero;
                                            }
                                            else if (delayt.TotalHours > 24)
                                            {
                                                Log.Warn("Sleep before next play is greater than 24h. Replaced to 24h");
                                                delayt = TimeSpan.FromHours(24);
                                            }
                                            nextPlayTime = DateTime.Now + delayt;
                                        }
                                    } catch (Exception e1)
                                    {
                                        Log.Error("Error fetching play delay", e1);
                                    }

                                    lock (SessionToAd)
                                    {
                                        // Once the id is removed, later callbacks for this ad log
                                        // an unknown session.
                                        SessionToAd.Remove(player.Ad.Id);
                                    }

                                    if (OnVideoView != null)
                                    {
                                        bool isCompletedView = false;

                                        // A completed view compares the longest play with the ad
                                        // duration. 25 s of 30 s gives about 0.83 and counts; 20 s
                                        // of 30 s gives about 0.67 and does not.
                                        if (session.PlaysDuration.Count > 0 && session.PlaysDuration.Max().TotalMilliseconds / session.AdDuration.TotalMilliseconds > 0.8f)
                                        {
                                            isCompletedView = true;
                                        }

                                        // With no recorded plays, the reported watched time is
                                        // TimeSpan.MinValue.
                                        TimeSpan watched = session.PlaysDuration.Count > 0 ? session.PlaysDuration.Max() : TimeSpan.MinValue;
                                        Log.Trace($"Raising event OnVideoView(IsCompletedView: {isCompletedView.ToString()}, WatchedDuration: {watched.ToString()}, VideoDuration: {session.AdDuration.ToString()}, Id: {adid})");
                                        
                                        Task.Run(() =>
                                        {
                                            OnVideoView(this, new AdViewEventArgs(isCompletedView, watched, session.AdDuration, adid));
                                        });
                                        
                                    }

                                    if (OnAdEnd != null)
                                    {
                                        bool ctaClicked = session.Clicks.Contains(clickMap[AdClickedEventArgs.ButtonAction.Download]) || session.Clicks.Contains(clickMap[AdClickedEventArgs.ButtonAction.CTA]);
                                        Log.Trace($"Raising event OnAdEnd(CallToActionClicked: {ctaClicked}, Id: {adid})");

                                        Task.Run(() =>
                                        {                                                
                                            OnAdEnd(this, new AdEndEventArgs(adid, ctaClicked));
                                        });
                                    }
                                    break;
                            }
                        };
                        try
                        {                                
                            // Waits until PlayAdImpl has saved the session. Resetting session
                            // means the adseen handling uses only the row reloaded in this write.
                            await sessionInfo.ready.Task;                                
                            session = null;
                            
                            await db.BulkWriteAsync(updateSession);
                            if (adseen != null)
                            {
                                // The report is sent after the bulk write, so it includes EndTime
                                // and the final durations. SendAdReport deletes the row once the
                                // request is queued.
                                await SendAdReport(session);
                                if (!player.IsStreaming)
                                {
                                    await adManager.NotifyAdIsSeen(adseen);
                                }
                                adManager.FireAdAvailabilityChanges();
                            }
                        }
                        catch (Exception e1)
                        {
                            Log.Error("OnStateChanged", e1);
                        }
                    }
                    else
                    {
                        Log.Warn("Got state check for unknown session");
                    }
                }
            }
        }

        /// <summary>
        /// Turns a stored session into a reportAd form post and queues it. The row is deleted only
        /// after queueing succeeds, so any exception leaves the row for the startup resend.
        /// </summary>
        async Task SendAdReport(AdSession session)
        {
            try
            {                
                var req = InstanceManager.Environment[ns].NetworkRequest;
                req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
                req.Data.Merge(InstanceManager.Environment[ns].DeviceInfo.AsUrlPost());
                req.Url = InstanceManager.Environment[ns].EndPoint + "/reportAd";
                req.Method = NetworkRequestMethod.POSTJSON;
                req.RetryCount = InstanceManager.Environment[ns].RetryAttemptCritical;
                req.RetryPeriod = InstanceManager.Environment[ns].DelayForSoftError;
                req.Group = nsReportAd;

                // An unfinished last play is closed with EndTime minus its start time. For
                // example, a last start 7 seconds before EndTime adds a 7000 ms videoViewed entry.
                if (session.PlaysStart.Count > session.PlaysDuration.Count)
                {
                    session.PlaysDuration.Add(session.EndTime - session.PlaysStart.Last());
                }
                // Entries are emitted per recorded duration. Each plays[i] carries the start time,
                // ad length and viewed time in milliseconds, plus that play's user actions indexed
                // by j.
                for (var i = 0; i < session.PlaysDuration.Count; i++)
                {
                    if (i < session.PlaysStart.Count)
                    {
                        req.Data.Add($"plays[{i}][startTime]", session.PlaysStart[i].ConvertToTimestamp().ToString());
                        req.Data.Add($"plays[{i}][videoLength]", ((int)(session.AdDuration.TotalMilliseconds)).ToString());
                        req.Data.Add($"plays[{i}][videoViewed]", ((int)(session.PlaysDuration[i].TotalMilliseconds)).ToString());
                        if (session.UserActions.ContainsKey(i))
                        {
                            for (int j = 0; j < session.UserActions[i].Count; j++)
                            {
                                req.Data.Add($"plays[{i}][userActions][{j}][action]", session.UserActions[i].ElementAt(j).Value);
                                req.Data.Add($"plays[{i}][userActions][{j}][timestamp_millis]", session.UserActions[i].ElementAt(j).Key.ConvertToTimestamp().ToString());
                            }
                        }
                    }
                }

                // Each click string from clickMap is sent as clickedThrough[i], in the order
                // recorded.
                for (var i = 0; i < session.Clicks.Count; i++)
                {
                    req.Data.Add($"clickedThrough[{i}]", session.Clicks[i]);
                }

                foreach (var i in session.ExtraInfo.Keys)
                {
                    req.Data.Add($"extraInfo[extra{i}]", session.ExtraInfo[i]);
                }

                if (session.Placement != null)
                {
                    req.Data.Add("placement", session.Placement);
                }

                if (session.User != null)
                {
                    req.Data.Add("user", session.User);
                }

                // Durations go out as rounded milliseconds; a ReadyIn of 1234.6 ms is sent as
                // "1235".
                req.Data.Add("ttDownload", Math.Round(session.ReadyIn.TotalMilliseconds).ToString());
                req.Data.Add("adStartTime", session.StartTime.ConvertToTimestamp().ToString());
                req.Data.Add("adDuration", Math.Round((session.EndTime - session.StartTime).TotalMilliseconds).ToString());
                // Sent as lowercase "true" or "false".
                req.Data.Add("incentivized", session.Incentivized.ToString().ToLower());

                // campaign, url and app_id come from the ad's own JSON. A missing field throws, so
                // the catch skips the whole report and keeps the row.
                var fjson = JsonValue.Parse(session.AdData).GetObject();
                req.Data.Add("campaign", fjson.GetNamedString("campaign"));
                req.Data.Add("url", fjson.GetNamedString("url"));
                req.Data.Add("id", session.Id);
                req.Data.Add("app_id", fjson.GetNamedString("app_id"));

                // Location fields are added only when available, and demographic fields only when
                // set.
                if (locationManager.IsLocationAvailable)
                {
                    req.Data.Merge(locationManager.AsUrlPost());
                }

                if (age > 0)
                {
                    req.Data.Add("demo[age]", age.ToString());
                }

                if (gender != Gender.Unknown)
                {
                    req.Data.Add("demo[gender]", gender.ToString().ToLower());
                }

                await netManager.AddRequestAsync(req);
                sessions.DeleteByKey<string>(session.Id);
            }
            catch (Exception e1)
            {
                Log.Error("ReportAd fails", e1);
            }
        }

        /// <summary>
        /// Records a click into the current session. It waits on the session gate, then reloads,
        /// updates and saves the session in one synchronous bulk write.
        /// </summary>
        async void OnCtaClicked(object sender, AdClickedEventArgs e)
        {
            var player = (IAdPlayer)sender;
            adSessionInfo sessionInfo = null;
            String adid = player.Ad.Id;
            lock (SessionToAd)
            {
                if (SessionToAd.ContainsKey(adid))
                {
                    sessionInfo = SessionToAd[adid];
                }
            }
            if (sessionInfo != null)
            {
                await sessionInfo.ready.Task;
                Action updateSession = () =>
                {
                    AdSession session = sessions.LoadByKey<string>(sessionInfo.Id);
                    // Close, download, replay and cta also go into Clicks. Every action in
                    // userActionMap, including back, mute and un-mute, goes into UserActions under
                    // the index of the latest play.
                    if (clickMap.ContainsKey(e.Action))
                    {
                        session.Clicks.Add(clickMap[e.Action]);
                    }
                    if (userActionMap.ContainsKey(e.Action))
                    {
                        // The play index is the start count minus one; with two starts, actions go
                        // under index 1, which matches plays[1] in the report.
                        int playpos = session.PlaysStart.Count - 1;
                        if (!session.UserActions.ContainsKey(playpos))
                        {
                            session.UserActions.Add(playpos, new Dictionary<DateTime, string>());
                        }
                        session.UserActions[playpos].Add(DateTime.Now, userActionMap[e.Action]);
                    }
                    // Only Download or CTA stamp DownloadClicked.
                    if (e.Action == AdClickedEventArgs.ButtonAction.Download || e.Action == AdClickedEventArgs.ButtonAction.CTA)
                    {
                        session.DownloadClicked = DateTime.Now;
                    }
                    sessions.Save(session);
                };
                db.BulkWrite(updateSession);
            }
            else
            {
                Log.Warn("Got cta click for unknown session");
            }
        }
        /// <summary>
        /// Queues tracking urls from the "tpat" object in the ad's JSON for the key that TPATMap
        /// gives the event. String entries fire for every matching event; object entries fire only
        /// when their checkpoint equals the event's numeric value.
        /// </summary>
        void OnTPAT(object sender, TPATEventArgs e)
        {
            try
            {
                var adjs = JsonValue.Parse(((IAdPlayer)sender).Ad.RequestAd).GetObject();

                var tpatobj = adjs.GetNamedObject("tpat", null);
                if (tpatobj != null)
                {
                    // Events absent from TPATMap, or from the ad's tpat object, are ignored.
                    if (TPATMap.ContainsKey(e.Event) && tpatobj.ContainsKey(TPATMap[e.Event]))
                    {
                        var urls = new List<NetworkRequest>();
                        foreach (var item in tpatobj.GetNamedArray(TPATMap[e.Event]))
                        {
                            if (item.ValueType == JsonValueType.String)
                            {
                                var r = InstanceManager.Environment[ns].NetworkRequest;
                                // %timestamp% becomes the local time, formatted as
                                // yyyyMMddHHmmssfff, at the moment the event is handled.
                                r.Url = item.GetString().Replace("%timestamp%", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                                r.Group = nsTPAT;
                                r.RetryCount = InstanceManager.Environment[ns].RetryAttemptCritical;
                                r.RetryPeriod = InstanceManager.Environment[ns].DelayForSoftError;
                                urls.Add(r);
                            }
                            else if (item.ValueType == JsonValueType.Object)
                            {
                                double cp;
                                // e.Value must parse as a double and exactly equal the entry's
                                // checkpoint: a value "50" matches an entry with checkpoint 50 but
                                // not 50.5. The NaN default used when checkpoint is absent never
                                // compares equal.
                                if (double.TryParse(e.Value, out cp))
                                {
                                    double c;
                                    if (item.GetObject().TryGetNamedValue<double>("checkpoint", out c, double.NaN))
                                    {
                                        if (cp == c)
                                        {
                                            urls.AddRange(item.GetObject().GetNamedArray("urls").Where(a => a.ValueType == JsonValueType.String).Select(a =>
                                            {
                                                var r = InstanceManager.Environment[ns].NetworkRequest;
                                                r.Url = a.GetString().Replace("%timestamp%", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                                                r.Group = nsTPAT;
                                                r.RetryCount = 5;
                                                return r;
                                            }));
                                        }
                                    }
                                }
                            }
                        }
                        // The requests are queued in order on a pool task, so the player's event
                        // call returns without waiting on the network queue.
                        if (urls.Count > 0)
                        {
                            Task.Run(async () =>
                            {
                                foreach (var url in urls)
                                {
                                    await netManager.AddRequestAsync(url);
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                Log.Error("Can't send TPAT request.", e1);
            }
        }
        /// <summary>
        /// Routes completed requests by group. It logs failed report, TPAT and session requests,
        /// clears the first-start flag after /new succeeds, and applies config results before
        /// scheduling the next fetch.
        /// </summary>
        void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            if (e.Group == nsReportAd || e.Group == nsTPAT || e.Group == nsSessionEnd || e.Group == nsSessionStart)
            {
                if (e.Result == NetworkResultStatus.ERROR)
                {
                    Log.Warn("Request fails: " + e.Group + " - " + e.Data);
                }
            }
            if (e.Group == nsNewRequest)
            {
                if (e.Result == NetworkResultStatus.DONE)
                {
                    InstanceManager.Environment[ns].IsFirstStart = false;
                }

            }
            // Config refreshes form a loop: each result, success or error, queues the next fetch
            // after ConfigUpdateDelay. A successfully applied body travels along as Cid2 so
            // startup can reapply it; after a failure, Cid2 stays unset.
            if (e.Group == nsConfig)
            {
                string previous = null;
                if (e.Result != NetworkResultStatus.ERROR)
                {
                    try
                    {
                        ApplyConfig(e.Data);
                        previous = e.Data;
                    }
                    catch (Exception e1)
                    {
                        Log.Error("Failed apply remote config", e1);
                    }
                }
                else
                {
                    Log.Warn("Can't fetch config after all attempts");
                }

                RequestConfig(InstanceManager.Environment[ns].Config.ConfigUpdateDelay, previous);
            }
        }

        /// <summary>
        /// Parses a config reply into a new SharedConfig and installs it only after every field has
        /// been read and clamped. A malformed field throws before the install and leaves the
        /// current Config unchanged.
        /// </summary>
        void ApplyConfig(string config)
        {
            var r = JsonValue.Parse(config).GetObject();
            
            var newconfig = new SharedConfig();
            
            // Any connection value other than "wifi" allows streaming on every connection type.
            newconfig.StreamingConnection = r.GetNamedString("connection") == "wifi" ? ConfigConnectionType.WIFI : ConfigConnectionType.OTHER;
            // The two waits are read as milliseconds, while updateDelay is read as seconds.
            newconfig.StreamingReplyWait = TimeSpan.FromMilliseconds(r.GetNamedValue<double>("threshold"));
            newconfig.StreamingBufferWait = TimeSpan.FromMilliseconds(r.GetNamedValue<double>("bufferStreamingWait"));
            newconfig.ConfigUpdateDelay = TimeSpan.FromSeconds(r.GetNamedValue<double>("updateDelay"));
            newconfig.EnableStreaming = r.GetNamedValue<bool>("optIn");

            // A negative wait becomes 1 ms, so threshold -50 becomes 1 ms. Zero is kept, and it
            // switches streaming off because PlayAdImpl requires both waits to be above zero.
            if (newconfig.StreamingReplyWait.TotalMilliseconds < 0)
            {
                Log.Warn("Config StreamingReplyWait value is lower than 0. Replaced to 1ms");
                newconfig.StreamingReplyWait = TimeSpan.FromMilliseconds(1);
            }
            if (newconfig.StreamingBufferWait.TotalMilliseconds < 0)
            {
                Log.Warn("Config StreamingBufferWait value is lower than 0. Replaced to 1ms");
                newconfig.StreamingBufferWait = TimeSpan.FromMilliseconds(1);
            }
            
            // The refresh delay is clamped to the range 2 s to 24 h: 0.5 becomes 2 s, and 100000
            // (about 27.8 hours) becomes 24 hours.
            if (newconfig.ConfigUpdateDelay.TotalSeconds < 2)
            {
                Log.Warn("Config UpdateDelay value is lower than 2s. Replaced to 2s");
                newconfig.ConfigUpdateDelay = TimeSpan.FromSeconds(2);
            }
            else if (newconfig.ConfigUpdateDelay.TotalHours > 24)
            {
                Log.Warn("Config UpdateDelay value is greater than 24h. Replaced to 24h");
                newconfig.ConfigUpdateDelay = TimeSpan.FromHours(24);
            }
            InstanceManager.Environment[ns].Config = newconfig;
        }

        /// <summary>
        /// Queues a /config fetch due at now plus delay, carrying previous as Cid2 when given. The
        /// request is built on a pool task, so callers such as the network callback return at once.
        /// </summary>
        void RequestConfig(TimeSpan delay, string previous = null)
        {   
            Task.Run(async () =>
            {
                NetworkRequest req = InstanceManager.Environment[ns].NetworkRequest;
                req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
                req.Url = InstanceManager.Environment[ns].EndPoint + "/config";
                req.Method = NetworkRequestMethod.POSTJSON;
                req.RetryCount = InstanceManager.Environment[ns].RetryAttemptsNormal;
                req.RetryPeriod = InstanceManager.Environment[ns].DelayForSoftError;
                req.Group = nsConfig;
                req.ExpectedContentType = NetworkResultContentType.JSON;
                if (previous != null)
                {
                    req.Cid2 = previous;
                }
                req.When = DateTime.Now + delay;
                await netManager.AddRequestAsync(req);
            });
        }

        /// <summary>
        /// Takes a deferral, then ends every stored session with a sessionEnd request, stamps
        /// EndTime, pauses networking and flushes the database. The deferral completes in a
        /// continuation whether or not the task faulted; a null argument skips the deferral.
        /// </summary>
        void DraleRel_Suspending(object sender, SuspendingEventArgs e)
        {
            Suspending = true;
            Windows.ApplicationModel.SuspendingDeferral deferral = null;
            if (e != null)
            {
                Log.Trace($"Suspending sdk with deadline {e.SuspendingOperation.Deadline.ToString()} ({(e.SuspendingOperation.Deadline - DateTime.Now).TotalSeconds}s)");
                deferral = e.SuspendingOperation.GetDeferral();
            }
            Task.Run(async () =>
            {
                // There is nothing to end when startup failed.
                if (!await ready.Task)
                {
                    return;
                }
                var allsessions = await sessions.LoadAllAsync();
                // Each session's failure is logged separately, so the remaining sessions still get
                // their sessionEnd.
                foreach (var session in allsessions)
                {
                    try
                    {
                        NetworkRequest req = InstanceManager.Environment[ns].NetworkRequest;
                        req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
                        req.Url = InstanceManager.Environment[ns].EndPoint + "/sessionEnd";
                        req.Method = NetworkRequestMethod.POSTJSON;
                        req.Group = nsSessionEnd;
                        req.Data.Add("start", session.StartTime.ConvertToTimestamp().ToString());
                        req.Data.Add("end", DateTime.Now.ConvertToTimestamp().ToString());

                        await netManager.AddRequestAsync(req);

                        session.EndTime = DateTime.Now;
                        await db.BulkWriteAsync(() =>
                        {
                            sessions.Save(session);
                        });

                    }
                    catch (Exception e1)
                    {
                        Log.Error("Session end fails", e1);
                    }
                }
                // Short pauses come before pausing the network and before the flush. Suspending is
                // rechecked, so a resume in the meantime keeps networking active.
                await Task.Delay(TimeSpan.FromMilliseconds(300));

                if (Suspending) InstanceManager.Environment[ns].NetworkManager.Pause();
                await Task.Delay(TimeSpan.FromMilliseconds(300));
                db.Flush();
                Log.Trace("Suspending complete");
            }).ContinueWith(t => deferral?.Complete());
        }
        /// <summary>
        /// Clears the suspending flag first, so a suspend task still in progress does not pause the
        /// network, then resumes networking.
        /// </summary>
        void DraleRel_Resuming(object sender, EventArgs e)
        {
            Suspending = false;
            InstanceManager.Environment[ns].NetworkManager.Resume();
            Log.Trace("Resuming sdk ...");
        }

        /// <summary>
        /// Backing field, read and written only under objectLock.
        /// </summary>
        private bool adPlayable = false;

        
        /// <summary>
        /// Readable by callers; it is set by startup, the availability handler, a started play and
        /// OnStateChanged.
        /// </summary>
        public bool AdPlayable
        {
            get
            {
                var ret = false;

                lock(objectLock)
                {
                    ret = adPlayable;
                }

                return ret;
            }
            // Change detection happens under the lock, but the event is raised outside it on a
            // pool task, and exceptions thrown by subscribers are logged rather than propagated.
            // Setting the same value twice raises nothing.
            private set
            {
                bool isChanged = false;
                lock (objectLock)
                {
                    isChanged = adPlayable != value;
                    adPlayable = value;
                }

                if (isChanged && OnAdPlayableChanged != null)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            OnAdPlayableChanged(this, new AdPlayableEventArgs(value));
                        }
                        catch (Exception e)
                        {
                            Log.Error("OnAdPlayableChanged", e);
                        }
                    });
                }
            }
        }
    }
}
