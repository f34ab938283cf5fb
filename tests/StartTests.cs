using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows;
using Windows.Storage;
using Xunit;

namespace DraleRel.Tests
{
    // start, ad availability, diagnostics
    [Collection("app")]
    public class StartTests
    {
        readonly App app;

        public StartTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public async Task StartSendsNewAndAppliesTheConfigThatIsFetchedAgain()
        {
            await App.Until(() => app.Requests("/config").Count >= 2);
            var first = Assert.Single(app.Requests("/new"));
            Assert.Contains("app_id=test-app", first.Query);
            Assert.Equal("test-app", App.Body(app.Requests("/config")[0]).GetProperty("pubAppId").GetString());
            Assert.Equal(TimeSpan.FromSeconds(3), app.Env.Config.ConfigUpdateDelay);
        }

        [Fact]
        public void GetInstanceKeepsOneInstancePerProcess()
        {
            Assert.Same(app.Ad, AdFactory.GetInstance("test-app", App.Config(app.Server.ApiEndpoint)));
            Assert.Throws<InvalidOperationException>(() => AdFactory.GetInstance("other-app", App.Config(app.Server.ApiEndpoint)));
            Assert.Throws<InvalidOperationException>(() => AdFactory.GetInstance("test-app", App.Config("http://127.0.0.1:1/api/v3")));
        }

        // A fresh load of the component and the stand-in, where no app runs
        sealed class NoApp : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                return name.Name == "Windows" || name.Name == "DraleRel" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
            }
        }

        [Fact]
        public void GetInstanceWithoutAnAppIsNotSupported()
        {
            var factory = new NoApp().LoadFromAssemblyName(new AssemblyName("DraleRel")).GetType("DraleRel.AdFactory");
            var e = Assert.Throws<TargetInvocationException>(() => factory.GetMethod("GetInstance", new[] { typeof(string) }).Invoke(null, new object[] { "test-app" }));
            Assert.IsType<NotSupportedException>(e.InnerException);
        }

        [Fact]
        public async Task AdPartsAreFetchedKeptWithTheirMd5AndAnnounced()
        {
            await App.Until(() => app.Ad.AdPlayable);
            Assert.NotEmpty(app.Requests("/requestAd"));
            Assert.NotEmpty(app.Requests("/ads/endcard.zip"));
            var video = await new HttpClient().GetByteArrayAsync(app.Server.ApiEndpoint.Replace("/api/v3", "/ads/video.mp4"));
            var bundles = (await app.Env.GetDbSafeAsync()).Table<AdManager.AdBundle>().LoadAll();
            Assert.Contains(bundles, b => b.Status == AdManager.AdBundleState.READY
                && b.PartsMD5["url"] == Convert.ToHexString(MD5.HashData(video)).ToLowerInvariant()
                && b.PartsReady.Count == 2);
        }

        [Fact]
        public async Task APartChangedOnDiskIsFetchedAgainBeforeItPlays()
        {
            await App.Until(() => app.Ad.AdPlayable);
            var bundles = (await app.Env.GetDbSafeAsync()).Table<AdManager.AdBundle>();
            var ready = bundles.IndexQueryByKey("State", AdManager.AdBundleState.READY).ToList().Single();
            var file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(ready.PartsReady["url"]));
            using (var stream = await file.OpenStreamForWriteAsync())
            {
                stream.Write(new byte[] { 1, 2, 3, 4 });
            }
            int mark = app.Mark();

            Assert.Null(await app.Ad.PlayAdAsync(new AdConfig()));
            await App.Until(() => app.Requests("/ads/video.mp4", mark).Count == 1);
            await App.Until(() => bundles.IndexQueryByKey("State", AdManager.AdBundleState.READY).Count() == 1);
            await app.Skip();
        }

        [Fact]
        public async Task SleepAndExpiredAnswersPostponeTheNextRequest()
        {
            await App.Until(() => app.Ad.AdPlayable);
            app.Server.Sleep = 2;
            int mark = (await app.Skip()).Mark;
            await App.Until(() => app.Requests("/requestAd", mark).Count >= 1);
            var slept = DateTime.Now;
            // the end of a play can ask twice at once (the seen ad and a stale one cleaned), and each answer then asks
            // again: so each step lets the answers in and waits for a request from after them
            await Task.Delay(300);
            app.Server.Sleep = 0;
            app.Server.Expired = true;
            mark = app.Mark();
            Assert.Null(await app.Ad.PlayAdAsync(new AdConfig()));

            await App.Until(() => app.Requests("/requestAd", mark).Count >= 1);
            Assert.True(DateTime.Now - slept > TimeSpan.FromSeconds(1.8));
            await Task.Delay(300);
            mark = app.Mark();
            await App.Until(() => app.Requests("/requestAd", mark).Count >= 1);
            Assert.False(app.Ad.AdPlayable);
            app.Server.Expired = false;
            await App.Until(() => app.Ad.AdPlayable);
        }

        [Fact]
        public async Task QueuedRequestsExpireOnTimeWhenALaterOneComesSecond()
        {
            var expired = new ConcurrentQueue<string>();
            EventHandler<NetworkResult> handler = (s, e) =>
            {
                if (e.Group == "expiry-test" && e.Result == NetworkResultStatus.ERROR)
                {
                    expired.Enqueue(e.Id);
                }
            };
            var start = DateTime.Now;
            var first = new NetworkRequest { Url = "loopback", Group = "expiry-test", When = start.AddDays(1), BestBefore = start.AddSeconds(1) };
            var second = new NetworkRequest { Url = "loopback", Group = "expiry-test", When = start.AddDays(1), BestBefore = start.AddSeconds(2) };
            app.Env.NetworkManager.RequestComplete += handler;
            await app.Env.NetworkManager.AddRequestAsync(first);
            await app.Env.NetworkManager.AddRequestAsync(second);
            await App.Until(() => expired.Count == 2, 5);
            app.Env.NetworkManager.RequestComplete -= handler;
            Assert.Equal(new[] { first.Id, second.Id }, expired);
        }

        [Fact]
        public async Task ATextAnswerIsDecodedWholeWhereItsReadsSplitACharacter()
        {
            var text = "{\"text\":\"" + string.Concat(Enumerable.Repeat("\U0001F600", 3000)) + "\"}";
            int port = App.FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                _ = Task.Run(async () =>
                {
                    var context = await listener.GetContextAsync();
                    var data = Encoding.UTF8.GetBytes(text);
                    context.Response.ContentLength64 = data.Length;
                    await context.Response.OutputStream.WriteAsync(data);
                    context.Response.Close();
                });
                var answer = new TaskCompletionSource<NetworkResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<NetworkResult> handler = (s, e) =>
                {
                    if (e.Group == "text-test")
                    {
                        answer.TrySetResult(e);
                    }
                };
                app.Env.NetworkManager.RequestComplete += handler;
                await app.Env.NetworkManager.AddRequestAsync(new NetworkRequest { Url = $"http://127.0.0.1:{port}/text", Group = "text-test" });
                var result = await answer.Task.WaitAsync(TimeSpan.FromSeconds(20));
                app.Env.NetworkManager.RequestComplete -= handler;
                Assert.Equal(text, result.Data);
            }
        }

        [Fact]
        public async Task DiagnosticGetsEachLogLine()
        {
            var lines = new ConcurrentQueue<DiagnosticLogEventSource>();
            EventHandler<DiagnosticLogEventSource> handler = (s, e) => lines.Enqueue(e);
            app.Ad.Diagnostic += handler;
            await Host.Resume();
            await App.Until(() => lines.Any(l => l.Message == "=> " + app.Server.ApiEndpoint + "/config"));
            app.Ad.Diagnostic -= handler;
            Assert.Contains(lines, l => l.Level == LogLevel.Trace && l.Type == typeof(ZentezaAd) && l.Message == "Resuming sdk ...");
            int count = lines.Count;
            await Task.Delay(3500);
            Assert.Equal(count, lines.Count);
        }
    }
}
