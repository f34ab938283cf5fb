using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using AdServer;
using Windows;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App>
    {
    }

    // One app per process, as GetInstance keeps one instance: the ad server stand-in runs in this process
    public sealed class App : IDisposable
    {
        public readonly Server Server;
        public readonly ZentezaAd Ad;
        public readonly Grid AppPage = new Grid { Name = "appPage" };

        public App()
        {
            Server = new Server(FreePort()) { UpdateDelay = 3 };
            Host.Start();
            Host.RunAsync(() => Window.Current.Content = AppPage).Wait();
            Ad = AdFactory.GetInstance("test-app", Config(Server.ApiEndpoint));
            Env.DelayForSoftError = TimeSpan.FromSeconds(1);
        }

        public static DraleRelConfig Config(string endpoint)
        {
            return new DraleRelConfig { ApiEndpoint = new Uri(endpoint), Age = 30, Gender = Gender.Female };
        }

        internal IEnvironment Env => InstanceManager.Environment["DraleRel"];

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static async Task Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Condition not met in time");
                }
                await Task.Delay(50);
            }
        }

        // Requests whose path ends with the given one, from the mark on
        public List<Request> Requests(string path, int mark = 0)
        {
            lock (Server.Requests)
            {
                return Server.Requests.Skip(mark).Where(r => r.Path.EndsWith(path)).ToList();
            }
        }

        public int Mark()
        {
            lock (Server.Requests)
            {
                return Server.Requests.Count;
            }
        }

        public static JsonElement Body(Request request)
        {
            return JsonDocument.Parse(request.Body).RootElement;
        }

        public static T Find<T>(string name) where T : FrameworkElement
        {
            return (T)Host.Find(name);
        }

        // Plays an ad when one is ready and the reports of earlier plays are out; the id comes back when the video plays
        public async Task<Play> Start(AdConfig config = null)
        {
            var db = await Env.GetDbSafeAsync();
            await Until(() => Ad.AdPlayable && db.Table<AdSession>().Count() == 0
                && Env.NetworkManager.FindActiveRequestsByCidsAsync("DraleRel_sdk_report_ad").Result.Count == 0);
            var play = new Play(Ad) { Mark = Mark() };
            play.Id = await Ad.PlayAdAsync(config ?? new AdConfig());
            Assert.NotNull(play.Id);
            return play;
        }

        public static async Task<WebView> EndCard()
        {
            await Until(() => Find<WebView>("webView")?.Visibility == Visibility.Visible);
            return Find<WebView>("webView");
        }

        // Closes the ad with the close button as soon as it shows, then the end card
        public async Task<Play> Skip()
        {
            var play = await Start();
            await Until(() => Find<Image>("vg_close").IsTapEnabled);
            await Host.Tap(Find<Image>("vg_close"));
            await Host.Notify(await EndCard(), "close");
            await play.End;
            return play;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    // The events of one play; it ends with OnAdEnd and OnVideoView
    public sealed class Play
    {
        readonly TaskCompletionSource<AdEndEventArgs> end = new TaskCompletionSource<AdEndEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly ConcurrentQueue<object> Events = new ConcurrentQueue<object>();
        public string Id;
        public int Mark;

        public Play(ZentezaAd ad)
        {
            EventHandler<AdEventArgs> start = (s, e) => Events.Enqueue(e);
            EventHandler<AdViewEventArgs> view = null;
            EventHandler<AdEndEventArgs> ended = null;
            Action done = () =>
            {
                var last = Events.OfType<AdEndEventArgs>().FirstOrDefault();
                if (last != null && Events.OfType<AdViewEventArgs>().Any())
                {
                    ad.OnAdStart -= start;
                    ad.OnVideoView -= view;
                    ad.OnAdEnd -= ended;
                    end.TrySetResult(last);
                }
            };
            view = (s, e) =>
            {
                Events.Enqueue(e);
                done();
            };
            ended = (s, e) =>
            {
                Events.Enqueue(e);
                done();
            };
            ad.OnAdStart += start;
            ad.OnVideoView += view;
            ad.OnAdEnd += ended;
        }

        public Task<AdEndEventArgs> End => end.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
