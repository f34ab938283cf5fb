using System;
using System.Linq;
using System.Threading.Tasks;
using Windows;
using Xunit;

namespace DraleRel.Tests
{
    // streaming
    [Collection("app")]
    public class StreamingTests
    {
        readonly App app;

        public StreamingTests(App app)
        {
            this.app = app;
        }

        static string ReportedUrl(App app, Play play)
        {
            return App.Body(app.Requests("/reportAd", play.Mark).Single()).GetProperty("url").GetString();
        }

        [Fact]
        public async Task StreamingAdThatOpensInTimePlaysAndKeepsTheCachedAd()
        {
            app.Server.Streaming = true;
            try
            {
                var play = await app.Start();
                await play.End;
                var view = Assert.Single(play.Events.OfType<AdViewEventArgs>());
                Assert.True(view.IsCompletedView);
                Assert.True(view.WatchedDuration > TimeSpan.FromSeconds(2.4));
                Assert.Single(app.Requests("/ads/stream.mp4", play.Mark));
                await App.Until(() => app.Requests("/reportAd", play.Mark).Count == 1);
                Assert.EndsWith("/ads/stream.mp4?id=" + play.Id, ReportedUrl(app, play));
                await App.Until(() => app.Ad.AdPlayable);
                Assert.Empty(app.Requests("/requestAd", play.Mark));
            }
            finally
            {
                app.Server.Streaming = false;
            }
        }

        [Fact]
        public async Task StreamingAdThatOpensLatePlaysTheCachedAd()
        {
            app.Server.Streaming = true;
            app.Server.StreamingDelay = 3000;
            try
            {
                var play = await app.Start();
                await Host.Notify(await App.EndCard(), "close");
                await play.End;
                await App.Until(() => app.Requests("/reportAd", play.Mark).Count == 1);
                Assert.EndsWith("/ads/video.mp4", ReportedUrl(app, play));
            }
            finally
            {
                app.Server.Streaming = false;
                app.Server.StreamingDelay = 0;
            }
        }

        [Fact]
        public async Task NoStreamingRequestWithoutOptInOrOffWifi()
        {
            app.Server.OptIn = false;
            try
            {
                await App.Until(() => !app.Env.Config.EnableStreaming);
                var play = await app.Skip();
                Assert.Empty(app.Requests("/requestStreamingAd", play.Mark));
            }
            finally
            {
                app.Server.OptIn = true;
            }
            await App.Until(() => app.Env.Config.EnableStreaming);

            // the config streams on wifi alone
            app.Env.DeviceInfo.ConnectionType = ConfigConnectionType.OTHER;
            try
            {
                var play = await app.Skip();
                Assert.Empty(app.Requests("/requestStreamingAd", play.Mark));
            }
            finally
            {
                app.Env.DeviceInfo.ConnectionType = ConfigConnectionType.WIFI;
            }
        }
    }
}
