// The app's part: starts the stand-in app, gets the ad instance, waits until an ad can be played, plays it
// and, in the viewer's place, closes the end card once it shows; the run ends after OnAdEnd
using System;
using System.Threading.Tasks;
using DraleRel;
using Windows;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Example
{
    static class Program
    {
        static async Task Main(string[] args)
        {
            Host.Start();
            var playable = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var ad = AdFactory.GetInstance("example-app", new DraleRelConfig
            {
                ApiEndpoint = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/v3"),
                CleanStart = Array.IndexOf(args, "--clean-start") > 0
            });
            ad.Diagnostic += (s, e) => Console.WriteLine($"[{e.Level}] {e.Type.Name}: {e.Message}{(e.Exception == null ? "" : " " + e.Exception.Message)}");
            ad.OnAdPlayableChanged += (s, e) =>
            {
                Console.WriteLine("OnAdPlayableChanged " + e.AdPlayable);
                if (e.AdPlayable)
                {
                    playable.TrySetResult(true);
                }
            };
            ad.OnAdStart += (s, e) => Console.WriteLine("OnAdStart " + e.Id);
            ad.OnVideoView += (s, e) => Console.WriteLine($"OnVideoView {e.Id} completed {e.IsCompletedView}, watched {e.WatchedDuration} of {e.VideoDuration}");
            ad.OnAdEnd += (s, e) =>
            {
                Console.WriteLine($"OnAdEnd {e.Id} call to action clicked {e.CallToActionClicked}");
                ended.TrySetResult(true);
            };
            await playable.Task;

            var config = new AdConfig { Incentivized = true, Placement = "level-end", UserId = "user-1" };
            config.Extra[0] = "level 3";
            Console.WriteLine("PlayAdAsync " + await ad.PlayAdAsync(config));

            // the viewer closes the end card, where the ad has one
            while (!ended.Task.IsCompleted)
            {
                if (Host.Find("webView") is WebView endCard && endCard.Visibility == Visibility.Visible)
                {
                    await Host.Notify(endCard, "close");
                    break;
                }
                await Task.Delay(200);
            }
            await ended.Task;
            // time for the report to go out
            await Task.Delay(2000);
        }
    }
}
