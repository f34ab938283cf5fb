using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdServer;
using Windows;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;

namespace DraleRel.Tests
{
    // suspend and resume, restart
    [Collection("app")]
    public class LifecycleTests
    {
        readonly App app;

        public LifecycleTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public async Task SuspendEndsTheSessionAndPausesTheNetworkUntilResumeRestoresThePlayback()
        {
            var play = await app.Start();
            var media = App.Find<MediaElement>("media");
            await Host.Suspend();
            await App.Until(() => app.Requests("/sessionEnd", play.Mark).Count == 1);
            var sessionEnd = App.Body(app.Requests("/sessionEnd", play.Mark)[0]);
            Assert.True(long.Parse(sessionEnd.GetProperty("end").GetString()) >= long.Parse(sessionEnd.GetProperty("start").GetString()));
            int paused = app.Mark();
            await Host.Tap(App.Find<Image>("vg_mute"));
            await Task.Delay(300);
            Assert.Empty(app.Requests("", paused));

            await Host.Resume();
            await App.Until(() => app.Requests("/tpat/mute", paused).Count == 1);
            await App.Until(() => App.Find<MediaElement>("media") != media);
            var restored = App.Find<MediaElement>("media");
            await App.Until(() => restored.CurrentState == MediaElementState.Playing);
            Assert.True(restored.Position > TimeSpan.FromSeconds(0.6));
            await Host.Notify(await App.EndCard(), "close");
            await play.End;
        }

        static Process StartExample(App app, string folder, string option = "")
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(app.Server.ApiEndpoint);
            start.ArgumentList.Add(option);
            start.Environment["STANDIN_LOCAL_FOLDER"] = folder;
            return Process.Start(start);
        }

        static async Task<string> Example(App app, string folder, string option = "")
        {
            using (var process = StartExample(app, folder, option))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
                return await output;
            }
        }

        [Fact]
        public async Task AStoreThatCannotOpenEndsTheStartupWithAFatalLineInsteadOfHanging()
        {
            var folder = Path.Combine(Path.GetTempPath(), "draleRel-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // a file where the store's folder goes
            File.WriteAllText(Path.Combine(folder, "DraleRel"), "");
            using (var process = StartExample(app, folder))
            {
                try
                {
                    // each part that waits for the store ends its startup
                    var awaited = new List<string> { "[Fatal] NetworkManager: NetworkManager startup", "[Fatal] AdManager: AdManager startup", "[Fatal] ZentezaAd: AdManager startup" };
                    string line;
                    while (awaited.Count > 0 && (line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30))) != null)
                    {
                        awaited.RemoveAll(line.StartsWith);
                    }
                    Assert.Empty(awaited);
                }
                finally
                {
                    process.Kill();
                }
            }
        }

        // The example's requests from the mark on
        Request[] Of(int mark, string path)
        {
            return app.Requests(path, mark).Where(r => r.Body.Contains("\"example-app\"") || r.Query.Contains("example-app")).ToArray();
        }

        int IndexOf(int mark, string path)
        {
            lock (app.Server.Requests)
            {
                return app.Server.Requests.FindIndex(mark, r => r.Path.EndsWith(path) && r.Body.Contains("\"example-app\""));
            }
        }

        [Fact]
        public async Task RestartSendsWhatWasLeftAndPlaysTheCachedAdAndCleanStartWipesIt()
        {
            var folder = Path.Combine(Path.GetTempPath(), "draleRel-example-" + Guid.NewGuid().ToString("N"));
            int first = app.Mark();
            app.Server.HoldReports = true;
            try
            {
                Assert.Contains("OnAdEnd", await Example(app, folder));
            }
            finally
            {
                app.Server.HoldReports = false;
            }
            Assert.Single(Of(first, "/new"));
            var held = App.Body(Of(first, "/reportAd").Single()).GetProperty("id").GetString();

            int second = app.Mark();
            Assert.Contains("OnAdEnd", await Example(app, folder));
            Assert.Empty(Of(second, "/new"));
            Assert.Contains(held, Of(second, "/reportAd").Select(r => App.Body(r).GetProperty("id").GetString()));
            Assert.True(IndexOf(second, "/requestAd") > IndexOf(second, "/sessionStart"));

            int third = app.Mark();
            Assert.Contains("OnAdEnd", await Example(app, folder, "--clean-start"));
            Assert.True(IndexOf(third, "/requestAd") < IndexOf(third, "/sessionStart"));
            Assert.Single(Of(third, "/reportAd"));
        }
    }
}
