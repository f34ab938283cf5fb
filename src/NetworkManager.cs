/*
 * Keeps a database-backed queue of HTTP requests and sends them as connectivity and a concurrency
 * limit allow, retrying failures and reporting outcomes through RequestComplete. The constructor
 * initializes in the background and completes the ready task, which every public method awaits
 * before touching the table. ping is the one dispatch pass; adds, resumes, network changes, timers
 * and finished requests all trigger it. Each pass runs expiry and cleanup when their deadlines
 * have passed, then sends due NEW requests, which move to SENT and then back to NEW for a retry or
 * on to DONE, where When becomes the time the row is deleted. File requests are written under a
 * local app folder named by ns, resumed with a Range header, and deleted with their row unless
 * retained.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Networking.Connectivity;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using DraleRel.utils;

namespace DraleRel
{
    class NetworkManager
    {
        private IDiagnosticLog Log;
        /// <summary>
        /// Set to true once startup succeeds and false if it throws. Public methods throw
        /// InvalidOperationException on false, and ping only runs while it is true.
        /// </summary>
        TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
        /// <summary>
        /// Count of requests handed to ExecuteRequest whose completion has not yet run. It is
        /// raised when a request is dispatched and lowered in the completion's write batch, and it
        /// limits how many more ping may start.
        /// </summary>
        int reqRunning;
        /// <summary>
        /// Only stops ping from dispatching. Requests already in flight still finish and still save
        /// their results.
        /// </summary>
        bool paused;
        DbInstance db;
        TypedDbTable<NetworkRequest> table;
        /// <summary>
        /// Earliest When among DONE rows, which is when clean() must run next. MaxValue means there
        /// is nothing to delete.
        /// </summary>
        DateTime nextClean = DateTime.MaxValue;
        /// <summary>
        /// Earliest known BestBefore, after which expire() must run. MaxValue means none is known.
        /// </summary>
        DateTime nextExpire = DateTime.MaxValue;
        /// <summary>
        /// Used as the key into InstanceManager.Environment, as the name of the local storage
        /// folder, and as the prefix of each downloaded file's name.
        /// </summary>
        string ns;

        /// <summary>
        /// Upper bound on requests in flight at once. ping sends at most Concurrency minus
        /// reqRunning new ones per pass.
        /// </summary>
        public int Concurrency { get; set; } = 1;
        /// <summary>
        /// How long a finished or expired request stays in the table before clean() deletes it and
        /// its file.
        /// </summary>
        public TimeSpan Expiration { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Raised for a success, for a request's last retry whatever its outcome, and with an ERROR
        /// result for each request expired past its BestBefore.
        /// </summary>
        public event EventHandler<NetworkResult> RequestComplete;

        /// <summary>
        /// The constructor returns at once while startup runs on the thread pool. ready is
        /// completed before the first ping, because ping awaits it.
        /// </summary>
        public NetworkManager(string ns)
        {
            Log = InstanceManager.Environment[ns].GetLogger<NetworkManager>();
            this.ns = ns;
            Task.Run(async () =>
            {
                // Initialize
                try
                {
                    db = await InstanceManager.Environment[ns].GetDbSafeAsync();
                    table = InstanceManager.Environment[ns].GetTableSafe<NetworkRequest>();

                    // Initialize
                    db.BulkWrite(RecoverSentRequests);
                    // Sent requests have already been recovered to NEW at this point. The
                    // deadlines are then computed from what the table holds.
                    AdjustNextClean();
                    AdjustNextExpire(null, DateTime.Now);

                    // Start pinging network
                    ready.SetResult(true);
                    // Not awaited, so startup ends while the first dispatch pass runs on its own.
                    ping();

                    // Hook network state
                    Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;

                }
                catch (Exception ex)
                {
                    // After a failure every public method throws, and no network hook is
                    // registered.
                    ready.SetResult(false);
                    Log.Fatal("NetworkManager startup", ex);
                }
            });
        }

        /// <summary>
        /// Saves the request, then passes its BestBefore so a sooner expiry timer can be armed,
        /// then pings to send it if it is due.
        /// </summary>
        public async Task AddRequestAsync(NetworkRequest request)
        {
            // Wait until net is operational
            if (! await ready.Task) throw new InvalidOperationException("Network Manager startup error");

            // Add request
            await table.SaveAsync(request);

            // Adjust next expire
            AdjustNextExpire(request.BestBefore, DateTime.Now);

            // Give a ping
            ping();
        }

        // Pause/resume of executing requests
        public void Pause()
        {
            // The next Resume, or any later ping once unpaused, picks up requests that became due
            // in the meantime.
            paused = true;
        }

        public void Resume()
        {
            paused = false;
            // Reading Result here does not block because IsCompleted was checked first, and a
            // failed startup never pings.
            if (ready.Task.IsCompleted && ready.Task.Result) ping();
        }

        /// <summary>
        /// Sets KeepFile so that clean() deletes the row but leaves the downloaded file. The checks
        /// throw inside the write batch, so nothing is saved for an unknown id, a non-file request
        /// or an unfinished one.
        /// </summary>
        public async Task RetainFileAsync(string requestId)
        {
            // Wait until net is operational
            if (!await ready.Task) throw new InvalidOperationException("Network Manager startup error");

            await db.BulkWriteAsync(() =>
            {
                // Load request
                var request = table.LoadByKey(requestId);
                if (request == null) throw new ArgumentException("Invalid request id provided", "requestId");
                if (!request.AsFile) throw new ArgumentException("Cannot retain non file based request");
                if (request.State != NetworkRequestState.DONE) throw new InvalidOperationException("Cannot be applied for not completed request");
                request.KeepFile = true;
                table.Save(request);
            });
        }

        /// <summary>
        /// Queries the cid1 index with the group value and returns the ids of every request that is
        /// not DONE. A null cid or cid2 matches any value.
        /// </summary>
        public async Task<List<string>> FindActiveRequestsByCidsAsync(string group, string cid = null, string cid2 = null)
        {
            // Wait until net is operational
            if (!await ready.Task) throw new InvalidOperationException("Network Manager startup error");

            List<string> result = new List<string>();

            // Look for requests
            var reqs = await table.IndexQueryByKey("cid1", group).ToListAsync();

            foreach (var req in reqs)
                if (req.State != NetworkRequestState.DONE)
                    if (cid == null || req.Cid == cid)
                        if (cid2 == null || req.Cid2 == cid2)
                            result.Add(req.Id);

            return result;
        }

        /// <summary>
        /// Unlike RescheduleRequestAsync, an unknown id is an error here rather than being ignored.
        /// </summary>
        public async Task<NetworkRequest> GetRequestAsync(string requestId)
        {
            // Wait until net is operational
            if (!await ready.Task) throw new InvalidOperationException("Network Manager startup error");

            // Load request
            var request = await table.LoadByKeyAsync(requestId);
            if (request == null) throw new ArgumentException("Invalid request id provided", "requestId");
            return request;
        }

        /// <summary>
        /// Only When changes; State is left alone. A SENT request is therefore not re-sent, and for
        /// a DONE request this moves its deletion time. Unknown ids are silently ignored.
        /// </summary>
        public async Task RescheduleRequestAsync(string requestId, DateTime newWhen)
        {
            // Wait until net is operational
            if (! await ready.Task) throw new InvalidOperationException("Network Manager startup error");

            // Update request
            await db.BulkWriteAsync(() =>
            {
                var request = table.LoadByKey(requestId);
                if (request != null)
                {
                    request.When = newWhen;
                    table.Save(request);
                }
            });

            // Give a ping
            ping();
        }

        // Network listener
        private void NetworkInformation_NetworkStatusChanged(object sender)
        {
            // Requests skipped by ping for lack of connectivity stay NEW and due, so this ping is
            // what retries them.
            Log.Info("Network Status Changed");
            ping();
        }

        // Main network requests dispatch
        private async Task ping()
        {
            // The break at the end means the body runs at most once. The loop works as a guarded
            // if that stops when paused or when startup failed.
            while (!paused && await ready.Task)
            {
                try
                {
                    DateTime now = DateTime.Now;

                    // Cleanup and expiry run before the dispatch query, so requests past their
                    // BestBefore are already DONE and are not sent.
                    if (nextClean <= now)
                    {
                        await clean();
                    }

                    // Expire requests
                    if (nextExpire <= now)
                    {
                        await expire(now);
                    }

                    await db.BulkWriteAsync(() =>
                    {
                        // Get all waiting requests
                        var reqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.NEW, now, true);
                        // With nothing due, the pass looks for the earliest NEW request within the
                        // next 365 days and arms a delayed ping for it. For example, a When 30 s
                        // after now gives a 30 s delay. With none, no timer is set and a later add
                        // or reschedule pings instead.
                        int cnt = reqs.Count();
                        if(cnt == 0)
                        {
                            var newreqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.NEW, now, true).LessThan(NetworkRequestState.NEW, now + TimeSpan.FromDays(365.0), true);
                            if (newreqs.Count() > 0)
                            {
                                // Take(1) relies on the index returning entries in ascending When
                                // order.
                                TimeSpan period = newreqs.Take(1).ToList()[0].When - now;
                                if (period.TotalMilliseconds < 0.0) period = TimeSpan.FromSeconds(1.0);

                                Task.Delay(period).ContinueWith(task => ping());
                                return;
                            }
                        }
                        else
                        {
                            // Check network connectivity
                            try
                            {
                                // With no connection profile or no connectivity, the pass returns
                                // without sending. A failure while checking is only logged, and
                                // dispatch goes ahead.
                                var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
                                NetworkConnectivityLevel conLevel = NetworkConnectivityLevel.None;
                                if (null != connectionProfile)
                                {
                                    conLevel = connectionProfile.GetNetworkConnectivityLevel();
                                }
                                if (conLevel == NetworkConnectivityLevel.None)
                                {
                                    Log.Trace("No connection, skipping network tick");
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Can't get network status", ex);
                            }

                            // Execute requests
                            foreach (var req in reqs.Take(Math.Min(cnt, Concurrency - reqRunning)).ToList())
                            {
                                // For example, with Concurrency 3, one request running and five
                                // due, this sends two.
                                Log.Trace("=> {0}", req.Url);

                                // Mark request as in-process
                                req.State = NetworkRequestState.SENT;
                                // Saving SENT in the same write batch that selected the request
                                // stops the next pass from picking it again. If the app stops
                                // before completion, RecoverSentRequests sets it back to NEW at
                                // the next startup.
                                table.Save(req);

                                // Execute request
                                ExecuteRequest(req).ContinueWith(async t =>
                                {
                                    // ExecuteRequest catches its own exceptions, so a faulted task
                                    // has no result to apply. The stored request is left as it is.
                                    if (t.IsFaulted)
                                    {
                                        // should not hit this, but Windows doesn't given good and reasonable exceptions here.
                                        Log.Error("Unexpected faulted ExecutedRequest");
                                        return;
                                    }

                                    // Results are gathered inside the write batch but raised only
                                    // after it ends, so handlers run outside the database batch.
                                    var completed = new List<NetworkResult>();

                                    await db.BulkWriteAsync(() =>
                                    {
                                        Log.Trace("<= {0}", req.Url);

                                        // The request is reloaded because expire() may have marked
                                        // it DONE while it was in flight. A DONE request is
                                        // neither updated nor reported again here.
                                        var request = table.LoadByKey(req.Id);
                                        if (request != null && request.State != NetworkRequestState.DONE)
                                        {
                                            // With RetryCount 3, ERROR results on passes 1 and 2
                                            // reschedule the request, and pass 3 marks it DONE and
                                            // reports it. A RetryCount below 1 never equals the
                                            // pass, so errors keep being rescheduled.
                                            request.RetryPass++;
                                            if (t.Result.Result == NetworkResultStatus.ERROR && request.RetryCount != request.RetryPass)
                                            {
                                                // Reschedule
                                                request.State = NetworkRequestState.NEW;
                                                if (request.ProgressiveBackoffEnabled)
                                                {
                                                    // The delay doubles from RetryPeriod on each pass
                                                    // and is capped. For example, RetryPeriod 10 s on
                                                    // pass 3 gives 10·2² = 40 s, and with
                                                    // MaxBackoffPeriod 30 s it waits 30 s.
                                                    TimeSpan backOff = TimeSpan.FromSeconds(Math.Min(request.RetryPeriod.TotalSeconds * Math.Pow(2.0, request.RetryPass - 1), request.MaxBackoffPeriod.TotalSeconds));

                                                    request.When = DateTime.Now + backOff;
                                                }
                                                else
                                                {
                                                    request.When = DateTime.Now + request.RetryPeriod;
                                                }
                                            }
                                            else
                                            {
                                                // Mark as done
                                                request.State = NetworkRequestState.DONE;
                                                // From here on, When means the deletion time.
                                                // nextClean is lowered so clean() runs no later than
                                                // this.
                                                request.When = DateTime.Now + Expiration;
                                                if (nextClean > request.When) nextClean = request.When;
                                            }

                                            // A success is reported, and so is the last pass
                                            // whatever its outcome. An ERROR that will be retried
                                            // is not reported.
                                            table.Save(request);

                                            // Fire event
                                            if (t.Result.Result == NetworkResultStatus.DONE || request.RetryCount == request.RetryPass)
                                                completed.Add(t.Result);
                                        }

                                        // The slot is freed for every reload outcome, including a
                                        // missing or already DONE request. The ping that follows
                                        // then fills it.
                                        reqRunning--;
                                    });

                                    // Fire events
                                    if (RequestComplete != null)
                                        foreach (var result in completed)
                                            FireNetworkResult(result);

                                    ping();
                                });

                                // Counted within the same batch that dispatched the request, so
                                // the next pass sees the slot as taken.
                                reqRunning++;
                            }
                        }
                    });

                }
                catch (Exception ex)
                {
                    Log.Error("Network Manager Ping", ex);
                }

                break;
            }
        }

        /// <summary>
        /// Marks every non-DONE request whose BestBefore is at or before now as DONE, including
        /// SENT ones still in flight. It sets their deletion time, reports each with an ERROR
        /// result, then rebuilds nextExpire from the index.
        /// </summary>
        private async Task expire(DateTime now)
        {
            // Do clean
            IEnumerable<NetworkRequest> expiredReqs = null;
            await db.BulkWriteAsync(() =>
            {
                var reqs = table.IndexQuery<DateTime>("BestBefore").LessThan(now, true);
                // The query is turned into a list before any row is saved, so the loop does not
                // read the index it changes.
                expiredReqs = reqs.ToList().Where(request => request.State != NetworkRequestState.DONE).ToList();
                // Expire requests
                foreach (var request in expiredReqs)
                    if (request.State != NetworkRequestState.DONE)
                    {
                        request.State = NetworkRequestState.DONE;
                        request.When = DateTime.Now + Expiration;
                        // Expired rows are deleted like finished ones, so the cleanup deadline may
                        // move earlier.
                        if (nextClean > request.When) nextClean = request.When;
                        table.Save(request);
                    }
            });
            // Fire events
            if (RequestComplete != null)
                foreach (var request in expiredReqs)
                    FireNetworkResult(new NetworkResult()
                    {
                        Id = request.Id,
                        Cid = request.Cid,
                        Cid2 = request.Cid2,
                        Group = request.Group,
                        Result = NetworkResultStatus.ERROR
                    });

            // Adjust requests steps
            AdjustNextExpire(null, now);
        }

        /// <summary>
        /// Deletes DONE rows whose deletion time has passed. Their files are then removed in the
        /// background unless KeepFile is set, and nextClean is recomputed.
        /// </summary>
        private async Task clean()
        {
            List<NetworkRequest> reqs = null;

            // Do clean
            await db.BulkWriteAsync(() =>
            {
                // The range from (DONE, MinValue) to (DONE, now) of the state-and-When index holds
                // the finished rows that are due for deletion.
                reqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.DONE, DateTime.MinValue, true).LessThan(NetworkRequestState.DONE, DateTime.Now, true).ToList();

                foreach (var req in reqs.ToList())
                    table.DeleteByKey(req.Id);
            });

            // Cleanup attachments
            if (reqs.Count > 0)
            {
                // File deletion runs off the write batch and is not awaited, so clean() returns
                // without waiting for storage. A file that is already gone only logs a warning.
                async Task task()
                {
                    foreach (var request in reqs)
                    {
                        if (request.AsFile && !request.KeepFile)
                        {
                            StorageFolder folder;

                            try
                            {
                                // Get destination folder
                                folder = ApplicationData.Current.LocalFolder;
                                // The same folder and FileNameOf name that ExecuteRequest wrote
                                // to.
                                folder = await folder.CreateFolderAsync(ns, CreationCollisionOption.OpenIfExists);

                                // Get destination file
                                var file = await folder.GetFileAsync(FileNameOf(request));

                                // Delete
                                await file.DeleteAsync();
                            }
                            catch (System.IO.FileNotFoundException ex)
                            {
                                Log.Warn("Missing file to delete", ex);
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error deleting file", ex);
                            }
                        }
                    }
                }

                Task.Run(task);
            }

            // Adjust steps
            AdjustNextClean();
        }

        /// <summary>
        /// Runs after clean() has removed the rows due up to now. It takes the first index entry
        /// after (DONE, now) as the next cleanup time, or MaxValue if there is none.
        /// </summary>
        private void AdjustNextClean()
        {
            // Try to determine next earliest expiration
            db.BulkRead(() =>
            {
                var reqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.DONE, DateTime.Now, true); ;
                if (reqs.Count() == 0)
                {
                    nextClean = DateTime.MaxValue;
                    return;
                }

                nextClean = reqs.Take(1).ToList()[0].When;
            });
        }

        /// <summary>
        /// With a value, nextExpire is only lowered, and a timer is armed when it moves earlier.
        /// With null, nextExpire is reset and the earliest BestBefore after now is looked up. The
        /// timer fires 50 ms after the deadline, so nextExpire &lt;= now holds when ping runs; a
        /// BestBefore 10 s away gives a 10.05 s delay.
        /// </summary>
        private void AdjustNextExpire(DateTime? newExpire, DateTime now)
        {
            if (!newExpire.HasValue)
            {
                // Try to determine next earliest expiration
                nextExpire = DateTime.MaxValue;
                db.BulkRead(() =>
                {
                    var reqs = table.IndexQuery<DateTime>("BestBefore").GreaterThan(now, true);
                    if (reqs.Count() > 0)
                        newExpire = reqs.Take(1).ToList()[0].BestBefore;
                });
            }

            if (newExpire.HasValue && (newExpire.Value < nextExpire))
            {
                nextExpire = newExpire.Value;
                TimeSpan period = nextExpire - now + TimeSpan.FromMilliseconds(50.0);
                if (period.TotalMilliseconds < 0.0) period = TimeSpan.Zero; // Make sure we'll timeout in 50ms
                Task.Delay(period).ContinueWith((task) => ping());
            }
        }

        /// <summary>
        /// Never throws for request failures. Any exception becomes an ERROR result whose message
        /// is in Data. The url "loopback" succeeds without any network call.
        /// </summary>
        private async Task<NetworkResult> ExecuteRequest(NetworkRequest request)
        {
            // Request's url
            string url = request.Url;

            // Set result
            NetworkResult netResult = new NetworkResult()
            {
                Id = request.Id,
                Cid = request.Cid,
                Cid2 = request.Cid2,
                Group = request.Group
            };

            // Server stub service support
            if (url == "loopback")
            {
                netResult.Result = NetworkResultStatus.DONE;
                return netResult;
            }

            // Make web request
            try
            {
                // Append query string
                foreach (string key in request.Query.Keys)
                    url += (url.IndexOf("?") != -1 ? "&" : "?") + String.Format("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(request.Query[key]));

                // Construct
                HttpClient client = new HttpClient();

                // Setup request
                HttpRequestMessage httpReq = new HttpRequestMessage();
                httpReq.RequestUri = new Uri(url);
                httpReq.Method = HttpMethod.Get;
                // The return value is ignored, so a header that cannot be added to the request
                // headers is skipped.
                foreach (string key in request.Headers.Keys)
                    httpReq.Headers.TryAddWithoutValidation(key, request.Headers[key]);

                StorageFile file = null;
                StorageFolder folder = null;

                // Create destination file
                if (request.AsFile)
                {
                    // Get destination folder
                    folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(ns, CreationCollisionOption.OpenIfExists);

                    // Get destination file
                    file = await folder.CreateFileAsync(FileNameOf(request), CreationCollisionOption.OpenIfExists);

                    // A non-empty file left by an earlier attempt asks the server for the rest
                    // with "Range: bytes=size-".
                    BasicProperties bProp = await file.GetBasicPropertiesAsync();
                    if (bProp.Size > 0)
                        httpReq.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue((long)bProp.Size, null);
                }

                // Construct and setup buffer var
                string data = "";
                // Form body, for example a=1 and b="x y" becomes "a=1&b=x%20y".
                if (request.Method == NetworkRequestMethod.POST)
                {
                    foreach (string key in request.Data.Keys) data += (data.Length > 0 ? "&" : "") + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(request.Data[key]);

                }
                else if (request.Method == NetworkRequestMethod.POSTJSON)
                {
                    if (request.Data.Count > 0) data = request.Data.DictionaryToJson().Stringify();
                }

                // Encode buffer
                if (data.Length > 0)
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(data);
                    httpReq.Content = new ByteArrayContent(buffer);
                }

                // POST and POSTJSON always get content, empty if there is no data, so the content
                // type header can be set.
                if (request.Method == NetworkRequestMethod.POST)
                {
                    httpReq.Content = httpReq.Content == null ? new ByteArrayContent(new byte[0]) : httpReq.Content;
                    httpReq.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded");
                    httpReq.Method = HttpMethod.Post;
                }
                else if (request.Method == NetworkRequestMethod.POSTJSON)
                {
                    httpReq.Content = httpReq.Content == null ? new ByteArrayContent(new byte[0]) : httpReq.Content;
                    httpReq.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json");
                    httpReq.Method = HttpMethod.Post;
                }

                // Setup timeout as bestBefore time
                TimeSpan period = request.BestBefore - DateTime.Now;
                // The timeout is the time left until BestBefore, clamped to between 1 s and 1 min.
                // For example, 20 s left gives 20 s, a past BestBefore gives 1 s, and 10 min left
                // gives 1 min.
                if (period.TotalSeconds < 1.0) period = TimeSpan.FromSeconds(1.0);
                if (period.TotalMinutes > 1.0) period = TimeSpan.FromMinutes(1.0);
                client.Timeout = period;

                // Returns once the headers arrive, so the body is streamed in 4096-byte reads
                // below.
                HttpResponseMessage httpResp = await client.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead);

                // Thrown into the WebException handler below, which returns an ERROR result.
                if (!httpResp.IsSuccessStatusCode)
                    throw new WebException(string.Format("Server returns wrong status code: {0}", httpResp.StatusCode.ToString()));

                byte[] buf = new byte[4096];

                int read = 0;
                int total = 0;

                // Read request answer
                using (Stream stream = await httpResp.Content.ReadAsStreamAsync())
                {
                    if (request.AsFile)
                    {
                        // Write response to file
                        using (Stream outStream = await file.OpenStreamForWriteAsync())
                        {
                            // Only a 206 answer appends after the bytes already stored. Other
                            // success codes write from the start of the file.
                            if (httpResp.StatusCode == System.Net.HttpStatusCode.PartialContent) outStream.Seek(0, System.IO.SeekOrigin.End);

                            while ((read = await stream.ReadAsync(buf, 0, buf.Length)) != 0)
                            {
                                outStream.Write(buf, 0, read);
                                total += read;
                            }
                        }

                        // Data carries an ms-appdata URI to the file instead of the body.
                        netResult.Data = "ms-appdata:///local/" + folder.Name + "\\" + file.Name;
                        netResult.IsFile = true;
                    }
                    else
                    {
                        // Read response; a character split between two reads is kept by the decoder
                        Decoder decoder = Encoding.UTF8.GetDecoder();
                        // Sized to the most characters one 4096-byte read can decode to.
                        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
                        while ((read = await stream.ReadAsync(buf, 0, buf.Length)) != 0)
                        {
                            netResult.Data += new string(chars, 0, decoder.GetChars(buf, 0, read, chars, 0));
                            // total counts the bytes of this response only. It is compared with
                            // Content-Length after the loop, and for a 206 answer Content-Length
                            // covers just the range that was sent.
                            total += read;
                        }
                    }
                }

                // Make sure request wasn't truncated
                if (httpResp.Content.Headers.ContentLength > 0 && total != httpResp.Content.Headers.ContentLength) throw new Exception("Incomplete request received");

                // Check expected content format
                if (request.ExpectedContentType == NetworkResultContentType.JSON)
                {
                    // Data must parse as a JSON object, or the request ends as ERROR.
                    Windows.Data.Json.JsonObject result = null;
                    if (!Windows.Data.Json.JsonObject.TryParse(netResult.Data, out result))
                        throw new Exception("Request contains invalid JSON");
                }

                // Get resulting status
                netResult.Status = (int)httpResp.StatusCode;

                // Mark request as successful
                netResult.Result = NetworkResultStatus.DONE;
            }
            // Server problem
            catch (WebException wex)
            {
                // Data holds the error message instead of a response body.
                netResult.Result = NetworkResultStatus.ERROR;
                netResult.Data = wex.Message;
                Log.Error(string.Format("Url: {0}. Error: {1}", request.Url, wex.Message));
            }
            // Something wrong
            catch (Exception ex)
            {
                netResult.Result = NetworkResultStatus.ERROR;
                netResult.Data = ex.Message;
                Log.Error(string.Format("Url: {0}. ExecuteRequest Exception", request.Url), ex);
            }

            return netResult;
        }

        // The file that keeps a file request's answer: the request's id and the extension of its URL's path
        private string FileNameOf(NetworkRequest request)
        {
            return ns + request.Id + System.IO.Path.GetExtension(new Uri(request.Url).AbsolutePath);
        }

        /// <summary>
        /// A handler's exception is logged here, so it cannot stop expire() or a completion from
        /// reporting the remaining results.
        /// </summary>
        private void FireNetworkResult(NetworkResult netResult)
        {
            if (RequestComplete != null)
            {
                try
                {
                    RequestComplete(this, netResult);
                }
                catch (Exception ex)
                {
                    Log.Error("RequestComplete Exception", ex);
                }
            }
        }

        // Make sure database is safe for app start
        private void RecoverSentRequests()
        {
            // All SENT requests considered failed and rescheduled
            foreach (var req in table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.SENT, DateTime.Now, true).GreaterThan(NetworkRequestState.NEW, DateTime.MinValue, true).ToList())
            {
                // Runs at startup over the index range from (NEW, MinValue) to (SENT, now).
                // RetryPass is not changed, so the interrupted attempt does not count as a retry.
                req.State = NetworkRequestState.NEW;
                table.Save(req);
            }
        }
    }
}
