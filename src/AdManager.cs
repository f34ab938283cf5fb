/*
 * Keeps a local cache of ad bundles in a database table and moves each one through the NEW, LOAD,
 * READY, SEEN and BAD states in answer to network completions. The constructor subscribes to the
 * network manager, then a background task opens the database and table, completes `ready` and
 * starts three loops. pingBundle queues a requestAd call when there is room; the reply saves a
 * bundle, and pingBundleParts then queues one file download per part until the bundle is READY. An
 * expiration loop keeps one loopback request timed to the nearest BestBefore, and its completion
 * deletes expired bundles. contributedBundles shields bundles handed out for playing from cleanup,
 * and bundlesInDelete stops two cleanups from deleting the same bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Windows.Data.Json;
using DraleRel.utils;


namespace DraleRel
{
    //+++++++++++++++++++++++++++++
    internal class AdManager
    {
        /// <summary>
        /// Event payload holding the number of READY bundles counted when FireAdAvailabilityChanges
        /// ran.
        /// </summary>
        public class AdAvailaibilityEvent : EventArgs
        {
            public int Count { get; set; }
        }

        IDiagnosticLog Log;
        /// <summary>
        /// Raised by FireAdAvailabilityChanges. Most callers run inside Task.Run, so handlers may
        /// run on a thread-pool thread.
        /// </summary>
        public event EventHandler<AdAvailaibilityEvent> AdAvailability;
        NetworkManager netManager;
        /// <summary>
        /// db and bundles are null until the startup task assigns them. The public methods await
        /// `ready` before they touch them.
        /// </summary>
        DbInstance db;
        TypedDbTable<AdBundle> bundles;
        public string EndPoint { get; set; }
        /// <summary>
        /// pingBundle requests ads only while the total count is below this value. pingStaleBundles
        /// deletes from the point the count reaches it: with 5 bundles and the default of 5, one
        /// bundle past READY is removed.
        /// </summary>
        public int MaxBundles { get; set; } = 5;
        /// <summary>
        /// pingBundle requests only while the READY count is below this value. With the default of
        /// 1, a new ad is requested only when no bundle is ready.
        /// </summary>
        public int MaxReadyBundles { get; set; } = 1;

        /// <summary>
        /// Ids that a CleanBundles run is deleting right now. The lock on the set makes concurrent
        /// cleanups skip each other's bundles.
        /// </summary>
        HashSet<string> bundlesInDelete = new HashSet<string>();
        /// <summary>
        /// Ids returned by GetBundleToPlayAsync and not yet reported as seen. CleanBundles skips
        /// them, and PingBundleExpiration leaves them out when it picks the next expiry time.
        /// </summary>
        HashSet<string> contributedBundles = new HashSet<string>();
        /// <summary>
        /// Completed once by the startup task: true once the database and table are obtained, false
        /// if startup threw. Callers that wait on it throw when the result is false, instead of
        /// hanging.
        /// </summary>
        TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();

        string ns;
        //----------------------------
        public AdManager(string ns, string endPoint = "https://api.adserver.example/api/v3")
        {
            // Every collaborator is looked up per namespace in InstanceManager.Environment.
            Log = InstanceManager.Environment[ns].GetLogger<AdManager>();
            netManager = InstanceManager.Environment[ns].NetworkManager;
            // Completions from all three request groups arrive in NetManager_RequestComplete and
            // are told apart by their Group.
            netManager.RequestComplete += NetManager_RequestComplete;
            EndPoint = endPoint;
            this.ns = ns;
            // Group names are derived from ns, so for ns "x" the part downloads use "x_ad_part".
            // These names let FindActiveRequestsByCidsAsync and the completion handler pick out
            // this manager's requests.
            nsAdPart = ns + "_ad_part";
            nsRequestAd = ns + "_ad_request";
            nsBundleExpire = ns + "_ad_expire";

            // Startup runs on the thread pool, so the constructor returns before the database is
            // ready.
            Task.Run(async () =>
            {
                try
                {
                    db = await InstanceManager.Environment[ns].GetDbSafeAsync();
                    bundles = InstanceManager.Environment[ns].GetTableSafe<AdBundle>();
                    // `ready` is set before the pings because PingBundleExpiration awaits it and
                    // would otherwise wait forever.
                    ready.SetResult(true);

                    pingBundle();
                    pingStaleBundles();
                    PingBundleExpiration();
                }
                catch (Exception x)
                {
                    // Waiting callers then get an InvalidOperationException.
                    ready.SetResult(false);
                    Log.Fatal("AdManager startup", x);
                }
            });
        }
        //-----------------------------
        public async Task<bool> isAdAvailableAsync()
        {
            if (!await ready.Task) throw new InvalidOperationException("Ad Manager startup error");
            // Counts by State index only. File integrity is checked later, in
            // GetBundleToPlayAsync.
            return await bundles.IndexQueryByKey("State", AdBundleState.READY).CountAsync() > 0;
        }
        //-----------------------------
        public async Task<AdBundle> GetBundleToPlayAsync()
        {
            // Each pass takes the first READY bundle and registers it in contributedBundles,
            // inside the read, so cleanup cannot delete it. Then it checks the bundle's files. A
            // corrupt bundle has already been reset to LOAD by IsBundlePartGood, so the next
            // pass's READY query skips it. The loop ends with a good bundle or with the exception
            // below once none is READY.
            if (!await ready.Task) throw new InvalidOperationException("Ad Manager startup error");

            AdBundle bundle = null;
            while (true)
            {
                await db.BulkReadAsync(() =>
                {
                    var bundles = this.bundles.IndexQueryByKey("State", AdBundleState.READY).Take(1).ToList();
                    // Thrown when no bundle is READY, which includes the case where every READY
                    // bundle has just turned out corrupt.
                    if (bundles.Count == 0) throw new InvalidOperationException("Bundle requested when no one is ready to play");

                    bundle = bundles[0];
                    lock (contributedBundles)
                    {
                        contributedBundles.Add(bundle.Id);
                    }
                });

                // The returned bundle stays READY and stays listed in contributedBundles until
                // NotifyAdIsSeen is called with its id.
                if (await IsBundlePartGood(bundle)) return bundle;

                Log.Warn("Got corrupted ad bundle, will try another");
                lock (contributedBundles)
                {
                    // Releases the reset bundle so that cleanup and expiry treat it normally
                    // again.
                    contributedBundles.Remove(bundle.Id);
                }
            }
        }

        //--------------------------------
        public async Task NotifyAdIsSeen(string bundleId)
        {
            // Marks the bundle SEEN, which ranks above READY and so makes it a candidate for
            // pingStaleBundles. It then releases the bundle and restarts the expiration, cleanup
            // and request loops.
            if (!await ready.Task) throw new InvalidOperationException("Ad Manager startup error");
            try
            {
                // If this write throws, for example because the id is not in the table, the error
                // is logged, the id stays in contributedBundles and the pings below still run.
                await db.BulkWriteAsync(() =>
                {
                    AdBundle bundle = this.bundles.LoadByKey(bundleId);
                    bundle.Status = AdBundleState.SEEN;
                    this.bundles.Save(bundle);
                });

                lock (contributedBundles)
                {
                    if (contributedBundles.Contains(bundleId)) contributedBundles.Remove(bundleId);
                }
            }
            catch (Exception x)
            {
                Log.Fatal("Can't mark bundle seen", x);
            }

            //fresh expiration time for next normal iteration
            PingBundleExpiration();

            pingStaleBundles();

            // A seen bundle may have dropped the READY count below MaxReadyBundles, so a new ad
            // may be requested.
            pingBundle();
        }

        //===============================
        [DataContract]
        public class AdBundle : DBEntity
        {
            /// <summary>
            /// Primary key of the table, returned by GetPrimaryKey.
            /// </summary>
            [DataMember] public string Id { get; set; }
            /// <summary>
            /// Maps a part name ("url" or "postbundle") to its remote URL. The bundle becomes READY
            /// when PartsReady holds the same number of entries.
            /// </summary>
            [DataMember] public Dictionary<string, string> PartsUrls { get; set; } = new Dictionary<string, string>();
            /// <summary>
            /// Maps a part name to the local application URI of its downloaded or copied file.
            /// </summary>
            [DataMember] public Dictionary<string, string> PartsReady { get; set; } = new Dictionary<string, string>();
            [DataMember] public Dictionary<string, string> PartsMD5 { get; set; } = new Dictionary<string, string>();
            /// <summary>
            /// Modification time of each part file when it was recorded. IsBundlePartGood skips
            /// hashing a file whose time still matches.
            /// </summary>
            [DataMember] public Dictionary<string, DateTimeOffset> PartsDate { get; set; } = new Dictionary<string, DateTimeOffset>();
            [DataMember] public AdBundleState Status { get; set; } = AdBundleState.NEW;
            [DataMember] public DateTime BestBefore { get; set; } = DateTime.Now;
            [DataMember] public string Campaign { get; set; } = null;
            [DataMember] public DateTime ReceivedAt { get; set; } = DateTime.Now;
            /// <summary>
            /// Time from ReceivedAt until the last part arrived, set when the bundle turns READY.
            /// </summary>
            [DataMember] public TimeSpan ReadyIn { get; set; } = TimeSpan.Zero;
            /// <summary>
            /// The raw JSON reply of the requestAd call that produced this bundle.
            /// </summary>
            [DataMember] public string RequestAd { get; set; }

            /// <summary>
            /// Provides the values for the only two indexes this code queries, "State" and
            /// "BestBefore". Any other index name throws.
            /// </summary>
            public object[] GetIndex(string name)
            {
                switch (name)
                {
                    case "State":
                        return new object[] { Status.ToPrimitiveType() };

                    case "BestBefore":
                        return new object[] { BestBefore.ToPrimitiveType() };

                    default:
                        throw new NotImplementedException("Index is not implemented");
                }
            }

            public object GetPrimaryKey()
            {
                return Id.ToPrimitiveType();
            }
        }
        //===============================
        [DataContract]
        public enum AdBundleState
        {
            /// <summary>
            /// The numeric order matters: queries select states by comparing against READY and
            /// SEEN, so SEEN and BAD sort above READY.
            /// </summary>
            [EnumMember(Value = "1")]
            NEW = 1,
            [EnumMember(Value = "2")]
            LOAD = 2,
            [EnumMember(Value = "3")]
            READY = 3,
            [EnumMember(Value = "4")]
            SEEN = 4,
            [EnumMember(Value = "5")]
            BAD = 5
        }
        //==========================
        void pingStaleBundles()
        {
            // excessBundles is count − MaxBundles + 1. For example, 6 bundles with MaxBundles 5
            // gives 2 victims, which frees a slot so that pingBundle's count < MaxBundles test can
            // pass. Victims come only from states compared above READY, so NEW, LOAD and READY
            // bundles are never chosen here.
            Task.Run(async () =>
            {
                List<AdBundle> dust = null;

                await db.BulkReadAsync(() =>
                {
                    int excessBundles = bundles.Count() - MaxBundles + 1;
                    Log.Trace("Has stale bundles? Answer = {0}", excessBundles > 0);
                    if (excessBundles > 0)
                    {
                        dust = bundles.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.READY, false).Take(excessBundles).ToList();
                    }
                });

                if (dust != null && dust.Count > 0)
                {
                    // CleanBundles still skips handed-out bundles, so fewer bundles than selected
                    // may actually be removed.
                    await CleanBundles(dust);
                    // Called after cleanup because the freed slots may now allow a new request.
                    pingBundle();
                }
            });
        }

        /// <summary>
        /// For each recorded part, the file is opened by its application URI. A file whose
        /// modification time equals the stored one is accepted without hashing; otherwise its MD5
        /// is recomputed and compared. Any exception counts as corruption: a missing file, a
        /// missing dictionary entry or an MD5 mismatch. The bundle is then reset via
        /// GotCorruptedBundle and false is returned.
        /// </summary>
        async Task<bool> IsBundlePartGood(AdBundle ad)
        {
            try
            {
                foreach (string url in ad.PartsReady.Keys)
                {
                    var file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri(ad.PartsReady[url]));
                    var props = await file.GetBasicPropertiesAsync();
                    if (props.DateModified != ad.PartsDate[url])
                    {
                        if (ad.PartsMD5[url] != await MiscUtils.GetFileMD5Async(file))
                        {
                            throw new InvalidDataException("Corrupted file");
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.Warn("Corrupted bundle detected " + ad.Id, x);
                GotCorruptedBundle(ad.Id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// For each bundle, it skips ids that are handed out or already being deleted. It deletes
        /// each part file, logging and ignoring errors for individual files, then deletes the row.
        /// The id is removed from bundlesInDelete whether or not the deletion succeeded.
        /// </summary>
        async Task CleanBundles(List<AdBundle> dust)
        {
            foreach (AdBundle bundle in dust)
            {
                lock (contributedBundles)
                {
                    if (contributedBundles.Contains(bundle.Id)) continue;
                }

                lock (bundlesInDelete)
                {
                    if (bundlesInDelete.Contains(bundle.Id)) continue;
                    bundlesInDelete.Add(bundle.Id);
                }
                try
                {
                    foreach (string partUrl in bundle.PartsReady.Values)
                    {
                        Log.Trace("Going to delete part {0}", partUrl);
                        try
                        {
                            var file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri(partUrl));
                            await file.DeleteAsync();
                        }
                        catch (FileNotFoundException)
                        {
                            Log.Error("Missing file to delete {0}", partUrl);
                        }
                        catch (Exception x)
                        {
                            Log.Error("Error deleting file", x);
                        }
                    }
                    // Runs even when some file deletions failed, because those errors are caught
                    // inside the loop above.
                    await bundles.DeleteByKeyAsync(bundle.Id);
                }
                catch (Exception x)
                {
                    Log.Error("Error deleting bundle", x);
                }
                lock (bundlesInDelete)
                {
                    bundlesInDelete.Remove(bundle.Id);
                }
            }
        }
        //=====================
        public void FireAdAvailabilityChanges()
        {
            // Counts READY bundles in a synchronous read, then invokes the handlers. Database or
            // handler exceptions are logged as warnings and never rethrown.
            try
            {
                int count = 0;

                db.BulkRead(() =>
                {
                    count = bundles.IndexQueryByKey("State", AdBundleState.READY).Count();
                    Log.Trace("Firing {0} ads available", count);
                });

                AdAvailability?.Invoke(this, new AdAvailaibilityEvent { Count = count });
            }
            catch (Exception x)
            {
                Log.Warn("Error in AdAvailability handler", x);
            }
        }
        //----------------------
        string nsAdPart;
        string nsRequestAd;
        string nsBundleExpire;

        /// <summary>
        /// Queues one requestAd call only when the total is below MaxBundles, nothing is LOAD and
        /// the READY count is below MaxReadyBundles. For example, 2 bundles with 0 loading and 0
        /// ready sends a request; a single LOAD bundle blocks it. A sleep value postpones the
        /// request through When.
        /// </summary>
        void pingBundle(TimeSpan? sleep = null)
        {
            Task.Run(async () =>
            {
                try
                {
                    int have;
                    // This local shadows the `ready` field inside the lambda.
                    int ready;
                    int loads;
                    bool needToSendMore = false;

                    await db.BulkReadAsync(() =>
                    {
                        have = bundles.Count();
                        ready = bundles.IndexQueryByKey("State", AdBundleState.READY).Count();
                        loads = bundles.IndexQueryByKey("State", AdBundleState.LOAD).Count();

                        needToSendMore = bundles.Count() < MaxBundles && loads == 0 && ready < MaxReadyBundles;

                        Log.Trace("Have {0} total, {1} ready, {2} loading. Get more ads? Answer = {3}", have, ready, loads, needToSendMore);
                    });

                    if (needToSendMore)
                    {
                        var activeRequests = await netManager.FindActiveRequestsByCidsAsync(nsRequestAd);
                        // Skipping when a request is already active keeps repeated pings from
                        // queuing duplicate requestAd calls.
                        if (activeRequests.Count == 0)
                        {
                            NetworkRequest n = InstanceManager.Environment[ns].NetworkRequest;
                            // Device info and device id are merged into the posted data.
                            n.Data.Merge(InstanceManager.Environment[ns].DeviceInfo.AsUrlPost());
                            n.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());

                            n.Url = EndPoint + "/requestAd";
                            n.Method = NetworkRequestMethod.POSTJSON;
                            // Retry settings come from the environment; progressive backoff is
                            // capped at DelayForHardError.
                            n.RetryCount = InstanceManager.Environment[ns].RetryAttemptsImportant;
                            n.RetryPeriod = InstanceManager.Environment[ns].DelayForBackoff;
                            n.MaxBackoffPeriod = InstanceManager.Environment[ns].DelayForHardError;
                            n.ProgressiveBackoffEnabled = true;
                            n.Group = nsRequestAd;
                            n.ExpectedContentType = NetworkResultContentType.JSON;
                            if (sleep.HasValue)
                            {
                                n.When = DateTime.Now + sleep.Value;
                                Log.Trace("Posponing request ad to {0} seconds", sleep.Value.TotalSeconds);
                            }
                            n.Cid = "1";

                            await netManager.AddRequestAsync(n);
                        }
                        else
                        {
                            Log.Trace("There are active ad requests, waiting for completion");
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.Error("PingBundle", x);
                }

            });
        }

        /// <summary>
        /// For every LOAD bundle and every part that is not yet ready, this queues a file download
        /// unless one with the same group, bundle id and part name is already active. Cid carries
        /// the bundle id and Cid2 the part name, so the completion handler can map each file back.
        /// </summary>
        void pingBundleParts()
        {
            Task.Run(async () =>
            {
                try
                {
                    List<AdBundle> loads = null;

                    await db.BulkReadAsync(() =>
                    {
                        loads = bundles.IndexQueryByKey("State", AdBundleState.LOAD).ToList();
                    });

                    Log.Trace("How many ads need parts? Answer = {0}", loads.Count);
                    
                    foreach (AdBundle m in loads)
                    {
                        foreach (string url in m.PartsUrls.Keys)
                        {
                            if (m.PartsReady.ContainsKey(url)) continue;

                            var activeRequest = await netManager.FindActiveRequestsByCidsAsync(nsAdPart, m.Id, url);
                            if (activeRequest.Count > 0) continue;

                            Log.Trace("Scheduling download of {0} ({1})", url, m.PartsUrls[url]);

                            var r = InstanceManager.Environment[ns].NetworkRequest;
                            r.Url = m.PartsUrls[url];
                            r.AsFile = true;
                            r.Group = nsAdPart;
                            r.Cid = m.Id;
                            r.Cid2 = url;
                            r.RetryCount = InstanceManager.Environment[ns].RetryAttemptsNormal;
                            r.RetryPeriod = InstanceManager.Environment[ns].DelayForSoftError;

                            await netManager.AddRequestAsync(r);
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.Error("PingBundleParts", x);
                }

            });
        }

        /// <summary>
        /// Keeps a single loopback request in the nsBundleExpire group, with its When set to the
        /// next expiry to check. When none is active, it uses the given time, or else the first
        /// BestBefore index entry that is not handed out, or else DateTime.MaxValue. When one is
        /// active and a time is given, it only moves the request earlier.
        /// </summary>
        void PingBundleExpiration(DateTime? newExpire = null)
        {
            Task.Run(async () =>
            {
                if (!await ready.Task) return;

                try
                {
                    var active = await netManager.FindActiveRequestsByCidsAsync(nsBundleExpire);
                    if (active.Count == 0)
                    {
                        if (newExpire == null)
                        {
                            List<string> variants = null;

                            await db.BulkReadAsync(() =>
                                {
                                    // LessThan(DateTime.MaxValue) selects the ids from the
                                    // BestBefore index, and the first usable entry is taken as the
                                    // nearest.
                                    variants = bundles.IndexQuery<DateTime>("BestBefore").LessThan(DateTime.MaxValue, false).ToIdList<string>();
                                });

                            //looking for nearest one
                            lock (contributedBundles)
                            {
                                foreach (string entryId in variants)
                                    if (!contributedBundles.Contains(entryId))
                                    {
                                        // Loaded under the contributedBundles lock so the
                                        // handed-out set cannot change while the choice is made.
                                        AdBundle bundle = bundles.LoadByKey(entryId);
                                        if (bundle != null)
                                        {
                                            newExpire = bundle.BestBefore;
                                            break;
                                        }
                                    }
                            }
                            // With no candidate, the check is parked at MaxValue until a new ad
                            // calls this method with its own BestBefore.
                            if (newExpire == null) newExpire = DateTime.MaxValue;

                            Log.Trace("Schedule expiration check at {0}", newExpire);
                        }

                        //schedule loopback
                        await netManager.AddRequestAsync(new NetworkRequest { Url = "loopback", Group = nsBundleExpire, When = newExpire.Value });
                    }
                    else if (newExpire != null)
                    {
                        //recheck if need to shedule less then one
                        var r = await netManager.GetRequestAsync(active[0]);
                        // Rescheduling happens only to an earlier time, so an already scheduled
                        // nearer check is never pushed back.
                        if (r.When > newExpire)
                        {
                            Log.Trace("Re-schedule expiration check at {0}", newExpire);
                            await netManager.RescheduleRequestAsync(active[0], newExpire.Value);
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.Error("PingBundleExpiration", x);
                }
            });
        }

        
        /// <summary>
        /// A part download that ended in error marks the whole bundle BAD. BAD ranks above READY,
        /// so the following pingStaleBundles can delete it, and pingBundle may request a
        /// replacement.
        /// </summary>
        void GotBadAdPart(string bundleId)
        {
            Task.Run(async () =>
            {
                try
                {
                    await db.BulkWriteAsync(() =>
                    {
                        AdBundle b = bundles.LoadByKey(bundleId);
                        b.Status = AdBundleState.BAD;
                        bundles.Save(b);
                    });
                }
                catch (Exception x)
                {
                    Log.Fatal("Can't mark bundle bad", x);
                }
                pingStaleBundles();
                pingBundle();
            });
        }

        /// <summary>
        /// Runs synchronously in the caller. It resets the bundle to LOAD and clears every part
        /// record, so pingBundleParts downloads all parts again. Availability is fired because the
        /// READY count has dropped.
        /// </summary>
        void GotCorruptedBundle(string bundleId)
        {
            try
            {
                db.BulkWrite(() =>
                {
                    AdBundle b = bundles.LoadByKey(bundleId);
                    b.Status = AdBundleState.LOAD;
                    b.PartsReady.Clear();
                    b.PartsDate.Clear();
                    b.PartsMD5.Clear();
                    bundles.Save(b);
                });
            }
            catch (Exception x)
            {
                Log.Fatal("Can't mark corrupted bundle", x);
            }

            FireAdAvailabilityChanges();
            pingBundleParts();
        }

        //------------------------------
        void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            // Dispatches on the completed request's Group. Each branch catches and logs its own
            // errors.
            Task.Run(async () =>
            {
                // The expiration loopback fired: bundles with BestBefore before now are deleted,
                // except handed-out ones, and the next check is scheduled from what is left.
                if (e.Group == nsBundleExpire)
                {
                    try
                    {
                        List<AdBundle> dust = null;

                        await db.BulkReadAsync(() =>
                        {
                            dust = bundles.IndexQuery<DateTime>("BestBefore").LessThan(DateTime.Now, false).ToList();
                        });

                        if (dust.Count > 0)
                        {
                            await CleanBundles(dust);
                            FireAdAvailabilityChanges();
                            PingBundleExpiration();
                            pingBundle();
                        }
                        else PingBundleExpiration();
                    }
                    catch (Exception x)
                    {
                        Log.Error("RequestComplete {0}", e.Group, x);
                    }
                }

                if (e.Group == nsRequestAd)
                {
                    try
                    {
                        if (e.Result == NetworkResultStatus.ERROR)
                        {
                            Log.Warn("Got error for requestAd - {0} ", e.Data);
                            // A failed requestAd is retried after DelayForHardError.
                            pingBundle(InstanceManager.Environment[ns].DelayForHardError);
                        }
                        else
                        {
                            Log.Trace("Got requestAd reply");
                            var response = JsonValue.Parse(e.Data).GetObject();

                            AdBundle ad = new AdBundle();

                            // A "sleep" reply means no ad is available. The delay is clamped to
                            // 0..24h: −5 s becomes 0, and 90000 s (25h) becomes 24h.
                            if (response.TryGetValue("sleep", out IJsonValue secondsSleep))
                            {
                                Log.Trace("No ads from server, sleeping");

                                TimeSpan delayToNextCheck = TimeSpan.FromSeconds(secondsSleep.GetNumber());
                                if (delayToNextCheck.TotalSeconds < 0)
                                {
                                    Log.Warn("Sleep is lower than 0. Replaced to 0s");
                                    delayToNextCheck = TimeSpan.Zero;
                                }
                                else if (delayToNextCheck.TotalHours > 24)
                                {
                                    Log.Warn("Sleep is greater than 24h. Replaced to 24h");
                                    delayToNextCheck = TimeSpan.FromHours(24);
                                }
                                pingBundle(delayToNextCheck);
                            }
                            else
                            {
                                // GetNamedString throws when a key is missing. The outer catch
                                // then logs the error and retries after DelayForHardError.
                                ad.Id = response.GetNamedString("id");
                                ad.PartsUrls.Add("url", response.GetNamedString("url"));
                                ad.PartsUrls.Add("postbundle", response.GetNamedString("postBundle"));
                                ad.Status = AdBundleState.LOAD;
                                ad.Campaign = response.GetNamedString("campaign");
                                ad.BestBefore = response.GetNamedValue<double>("expiry").ConvertFromTimestamp();

                                // An already expired ad is dropped, and another one is requested
                                // after DelayForSoftError.
                                if (ad.BestBefore <= DateTime.Now)
                                {
                                    Log.Warn("Received expired ad. Ignore it");
                                    ad = null;
                                    pingBundle(InstanceManager.Environment[ns].DelayForSoftError);
                                }
                                else
                                {
                                    ad.RequestAd = e.Data;

                                    await db.BulkReadAsync(() =>
                                    {
                                        // A reply whose id already exists gets a fresh GUID, so
                                        // saving it does not overwrite the existing row.
                                        if (bundles.LoadByKey(ad.Id) != null)
                                        {
                                            ad.Id = Guid.NewGuid().ToString();
                                            Log.Warn($"Receved already cached bundle. Id will be replaced to {ad.Id}");
                                        }
                                    });

                                    // Bundles in the state range bounded by READY and SEEN that
                                    // share the new ad's campaign can provide their files, which
                                    // avoids downloading them again.
                                    List<AdBundle> candidates = bundles.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.READY, true).LessThan(AdBundleState.SEEN, true).ToList();
                                    AdBundle cached = null;
                                    foreach (AdBundle candidate in candidates)
                                    {
                                        if (candidate.Campaign == ad.Campaign)
                                        {
                                            cached = candidate;
                                            break;
                                        }
                                    }

                                    // Only a bundle that has not expired is reused.
                                    if (cached != null && cached.BestBefore > DateTime.Now)
                                    {
                                        Log.Trace("Have cached campaign, copying files");
                                        var copies = new Dictionary<string, Windows.Storage.StorageFile>();
                                        var copiedUrls = new Dictionary<string, string>();
                                        try
                                        {
                                            foreach (string part in cached.PartsReady.Keys)
                                            {
                                                var partUri = new Uri(cached.PartsReady[part]);
                                                var file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(partUri);
                                                var folder = await file.GetParentAsync();
                                                // prefix is the part URI with the file name removed.
                                                // The copy gets a unique name in the same folder,
                                                // for example "name (2).ext", and its URI is prefix
                                                // + copy name. Each bundle thus owns its own files,
                                                // and cleaning one bundle cannot remove the other's
                                                // parts.
                                                string prefix = partUri.OriginalString.Replace(file.Name, "");
                                                var copy = await file.CopyAsync(folder, file.Name, Windows.Storage.NameCollisionOption.GenerateUniqueName);
                                                copies[part] = copy;
                                                copiedUrls[part] = prefix + copy.Name;
                                            }
                                        }
                                        catch (Exception x)
                                        {
                                            // If any copy fails, the copies already made are
                                            // deleted and both maps are cleared. The new ad then
                                            // stays LOAD and downloads its parts.
                                            Log.Error("Failed to copy part from same bundle", x);
                                            try
                                            {
                                                foreach (var copy in copies.Values)
                                                    await copy.DeleteAsync();
                                            }
                                            catch (Exception y)
                                            {
                                                Log.Fatal("Can't delete incomplete copies files", y);
                                            }
                                            finally
                                            {
                                                copies.Clear();
                                                copiedUrls.Clear();
                                            }
                                        }

                                        // When the cached bundle had no ready parts, nothing is
                                        // copied and the ad stays LOAD.
                                        if (copies.Count > 0)
                                        {
                                            foreach (string part in cached.PartsReady.Keys)
                                            {
                                                ad.PartsReady[part] = copiedUrls[part];
                                                ad.PartsMD5[part] = cached.PartsMD5[part];
                                                ad.PartsDate[part] = cached.PartsDate[part];
                                            }
                                            ad.Status = AdBundleState.READY;
                                        }
                                    }

                                    await db.BulkWriteAsync(() => {
                                        bundles.Save(ad);
                                    });

                                    // A LOAD ad needs its parts downloaded. A READY ad, built from
                                    // copied files, is announced, and the request loop may ask for
                                    // more.
                                    if (ad.Status == AdBundleState.LOAD)
                                    {
                                        pingBundleParts();
                                    }
                                    else
                                    {
                                        FireAdAvailabilityChanges();
                                        pingBundle();
                                    }
                                    // Passing BestBefore moves the expiration check earlier if
                                    // this ad expires before the currently scheduled time.
                                    PingBundleExpiration(ad.BestBefore);
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Error("RequestComplete {0}", e.Group, x);
                        // Any failure while parsing or saving the reply is retried after
                        // DelayForHardError.
                        pingBundle(InstanceManager.Environment[ns].DelayForHardError);
                    }
                }

                if (e.Group == nsAdPart)
                {
                    try
                    {
                        if (e.Result == NetworkResultStatus.ERROR)
                        {
                            GotBadAdPart(e.Cid);
                        }
                        else
                        {
                            Log.Trace("Got ad part {0}", e.Cid2);

                            // For file requests, e.Data is the local file URI. Its date and MD5
                            // are computed before the write so they can be stored for the later
                            // IsBundlePartGood check.
                            var file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri(e.Data));

                            var props = await file.GetBasicPropertiesAsync();
                            string md5 = await MiscUtils.GetFileMD5Async(file);

                            AdBundle ad = null;
                            await db.BulkWriteAsync(() =>
                            {
                                ad = bundles.LoadByKey(e.Cid);
                                if (ad != null)
                                {
                                    ad.PartsDate[e.Cid2] = props.DateModified;
                                    ad.PartsMD5[e.Cid2] = md5;
                                    // A second completion for the same part makes Add throw, and
                                    // the catch below logs it.
                                    ad.PartsReady.Add(e.Cid2, e.Data);

                                    // For example, with two part URLs the second finished part
                                    // makes the counts equal and turns the bundle READY.
                                    if (ad.PartsUrls.Count == ad.PartsReady.Count)
                                    {
                                        ad.ReadyIn = DateTime.Now - ad.ReceivedAt;
                                        ad.Status = AdBundleState.READY;
                                    }

                                    bundles.Save(ad);
                                }
                            });

                            // ad is null when the bundle was deleted during the download. Only
                            // files for bundles still in the table are retained via
                            // RetainFileAsync.
                            if (ad != null)
                            {
                                await ((NetworkManager)sender).RetainFileAsync(e.Id);

                                if (ad.PartsReady.Count == ad.PartsUrls.Count)
                                    FireAdAvailabilityChanges();

                                // A newly READY bundle may mean more bundles than MaxBundles
                                // allows, so cleanup is checked; it calls pingBundle after
                                // deleting.
                                pingStaleBundles();
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Error("RequestComplete {0}", e.Group, x);
                    }
                }
            });
        }
    }
    //+++++++++++++++++++++++++++++
}
