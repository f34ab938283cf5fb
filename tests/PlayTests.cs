using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    // play, the ad screen, tracking
    [Collection("app")]
    public class PlayTests
    {
        readonly App app;

        public PlayTests(App app)
        {
            this.app = app;
        }

        static string Get(JsonElement body, string name)
        {
            return body.GetProperty(name).GetString();
        }

        [Fact]
        public async Task PlayShowsTheAdReportsItAndGivesTheWindowBack()
        {
            var config = new AdConfig { Incentivized = true, Placement = "level-end", UserId = "user-1" };
            config.Extra[2] = "bonus";
            var play = await app.Start(config);

            Assert.IsType<Page>(Window.Current.Content);
            Assert.Null(await app.Ad.PlayAdAsync(new AdConfig()));
            Assert.Single(app.Requests("/requestStreamingAd", play.Mark));
            await Host.Notify(await App.EndCard(), "close");
            var end = await play.End;

            Assert.Equal(play.Id, end.Id);
            Assert.False(end.CallToActionClicked);
            Assert.Equal(play.Id, Assert.Single(play.Events.OfType<AdEventArgs>()).Id);
            var view = Assert.Single(play.Events.OfType<AdViewEventArgs>());
            Assert.True(view.IsCompletedView);
            Assert.Equal(TimeSpan.FromSeconds(3), view.VideoDuration);
            Assert.True(view.WatchedDuration > TimeSpan.FromSeconds(2.4));
            await App.Until(() => Window.Current.Content == app.AppPage);

            Assert.Single(app.Requests("/sessionStart", play.Mark));
            await App.Until(() => app.Requests("/reportAd", play.Mark).Count == 1);
            var report = App.Body(app.Requests("/reportAd", play.Mark)[0]);
            var playInfo = report.GetProperty("plays")[0];
            Assert.Equal("3000", Get(playInfo, "videoLength"));
            Assert.True(int.Parse(Get(playInfo, "videoViewed")) > 2400);
            Assert.Equal("level-end", Get(report, "placement"));
            Assert.Equal("user-1", Get(report, "user"));
            Assert.Equal("bonus", Get(report.GetProperty("extraInfo"), "extra3"));
            Assert.Equal("true", Get(report, "incentivized"));
            Assert.Equal("30", Get(report.GetProperty("demo"), "age"));
            Assert.Equal("female", Get(report.GetProperty("demo"), "gender"));
            Assert.Equal("52.52", Get(report.GetProperty("demo").GetProperty("location"), "lat"));
            await App.Until(() => app.Ad.AdPlayable);
        }

        [Fact]
        public async Task CloseButtonShowsAfterShowCloseThenTheEndCard()
        {
            var play = await app.Start();
            var close = App.Find<Image>("vg_close");
            await Host.Tap(close);
            Assert.Null(App.Find<WebView>("webView").Visibility == Visibility.Visible ? "" : null);
            await App.Until(() => close.IsTapEnabled);
            Assert.True(App.Find<MediaElement>("media").Position >= TimeSpan.FromSeconds(0.9));
            await Host.Tap(close);
            await Host.Notify(await App.EndCard(), "close");
            await play.End;

            await App.Until(() => app.Requests("/reportAd", play.Mark).Count == 1);
            var report = App.Body(app.Requests("/reportAd", play.Mark)[0]);
            Assert.Equal("close", report.GetProperty("clickedThrough")[0].GetString());
            Assert.Equal("close", report.GetProperty("plays")[0].GetProperty("userActions")[0].GetProperty("action").GetString());
            Assert.Single(app.Requests("/tpat/video_close", play.Mark));
        }

        [Fact]
        public async Task IncentivizedCloseAsksAndContinueGoesOnPlaying()
        {
            var config = new AdConfig { Incentivized = true, IncentivizedDialogTitle = "Leave?", IncentivizedDialogBody = "No reward", IncentivizedDialogCloseButton = "Leave", IncentivizedDialogContinueButton = "Stay" };
            var play = await app.Start(config);
            var close = App.Find<Image>("vg_close");
            Assert.True(await Host.PressBack());
            await App.Until(() => close.IsTapEnabled);
            Assert.True(App.Find<MediaElement>("media").Position >= TimeSpan.FromSeconds(1.9));
            await Host.Tap(close);

            await App.Until(() => Host.Dialog != null);
            Assert.Equal("Leave?", Host.Dialog.Title);
            Assert.Equal("No reward", Host.Dialog.Content);
            var media = App.Find<MediaElement>("media");
            Assert.Equal(Windows.UI.Xaml.Media.MediaElementState.Paused, media.CurrentState);
            Host.Answer("Stay");
            await App.Until(() => media.CurrentState == Windows.UI.Xaml.Media.MediaElementState.Playing);

            Assert.True(await Host.PressBack());
            await App.Until(() => Host.Dialog != null);
            Host.Answer("Leave");
            await Host.Notify(await App.EndCard(), "close");
            await play.End;
        }

        [Fact]
        public async Task CallToActionOpensTheStoreSendsTheClickAndEndsTheAd()
        {
            var play = await app.Start();
            var cta = App.Find<Image>("vg_cta");
            await App.Until(() => cta.IsTapEnabled && cta.Opacity == 1);
            await Host.Tap(cta);
            var end = await play.End;

            Assert.True(end.CallToActionClicked);
            await App.Until(() => Host.Launched.LastOrDefault() == new Uri("ms-windows-store://pdp/?ProductId=9NBLGGH4R315"));
            await App.Until(() => app.Requests("/click", play.Mark).Count == 1);
            Assert.Null(App.Find<WebView>("webView"));
        }

        [Fact]
        public async Task MuteUnmutePrivacyAndTrackingReachTheServer()
        {
            var play = await app.Start();
            var mute = App.Find<Image>("vg_mute");
            await Host.Tap(mute);
            Assert.True(App.Find<MediaElement>("media").IsMuted);
            await Host.Tap(mute);
            Assert.False(App.Find<MediaElement>("media").IsMuted);
            await Host.Tap(App.Find<Image>("vg_privacy"));
            var privacy = App.Find<Grid>("privacyText");
            Assert.Equal(1, privacy.Opacity);
            await Host.Tap(privacy);
            await App.Until(() => Host.Launched.LastOrDefault()?.Host == "www.adnetwork.example");
            Assert.Equal(0, privacy.Opacity);

            await Host.Notify(await App.EndCard(), "download");
            var end = await play.End;
            Assert.True(end.CallToActionClicked);
            foreach (var path in new[] { "/tpat/play0", "/tpat/play25", "/tpat/play50", "/tpat/play75", "/tpat/play100", "/tpat/mute", "/tpat/unmute", "/tpat/postroll_view", "/tpat/postroll_click" })
            {
                await App.Until(() => app.Requests(path, play.Mark).Count == 1);
            }
            Assert.Matches(@"^t=\d{17}$", app.Requests("/tpat/mute", play.Mark)[0].Query);
            await App.Until(() => app.Requests("/reportAd", play.Mark).Count == 1);
            var actions = App.Body(app.Requests("/reportAd", play.Mark)[0]).GetProperty("plays")[0].GetProperty("userActions");
            Assert.Equal(new[] { "mute", "un-mute", "download" }, actions.EnumerateArray().Select(a => a.GetProperty("action").GetString()));
        }

        [Fact]
        public async Task EndCardReplaysAndItsPrivacyAndTheBackKeyEndTheAd()
        {
            var play = await app.Start();
            await Host.Notify(await App.EndCard(), "replay");
            await App.Until(() => App.Find<WebView>("webView").Visibility == Visibility.Collapsed);
            await App.Until(() => App.Find<MediaElement>("media").CurrentState == Windows.UI.Xaml.Media.MediaElementState.Playing);
            await Host.Notify(await App.EndCard(), "privacy");
            await play.End;
            await App.Until(() => Host.Launched.LastOrDefault()?.Host == "www.adnetwork.example");
            await App.Until(() => app.Requests("/reportAd", play.Mark).Count == 1);
            Assert.Equal(2, App.Body(app.Requests("/reportAd", play.Mark)[0]).GetProperty("plays").GetArrayLength());

            play = await app.Start();
            await App.EndCard();
            Assert.True(await Host.PressBack());
            await play.End;
        }
    }
}
