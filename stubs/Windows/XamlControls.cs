// Stands in for UWP XAML controls (Windows.UI.Xaml.Controls) so that the component runs off Windows.
// MediaElement reads an MP4's duration and plays by the clock; WebView runs no script.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.Web;

namespace Windows.UI.Xaml.Controls
{
    public enum Orientation
    {
        Horizontal = 1
    }

    public class Control : FrameworkElement
    {
        public Brush Foreground { get; set; }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }

        internal override IEnumerable<UIElement> Kids => new[] { Content };
    }

    public class Page : UserControl
    {
    }

    public class Panel : FrameworkElement
    {
        public IList<UIElement> Children { get; } = new List<UIElement>();
        public Brush Background { get; set; }

        internal override IEnumerable<UIElement> Kids => Children;
    }

    public class Grid : Panel
    {
        public IList<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();

        public static void SetRowSpan(FrameworkElement element, int value)
        {
        }
    }

    public sealed class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public Brush Foreground { get; set; }
    }

    public class ProgressBar : Primitives.RangeBase
    {
    }

    public sealed class NotifyEventArgs
    {
        internal NotifyEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    // Opens an MP4 (its duration from the mvhd box) and plays it by the clock; it never plays by itself
    public sealed class MediaElement : FrameworkElement
    {
        static readonly HttpClient http = new HttpClient();
        readonly Stopwatch clock = new Stopwatch();
        Uri source;
        int opening;
        int run;
        TimeSpan start;

        public event EventHandler<RoutedEventArgs> MediaOpened;
        public event EventHandler<RoutedEventArgs> MediaEnded;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event EventHandler<RoutedEventArgs> CurrentStateChanged;

        public bool IsMuted { get; set; }
        public Duration NaturalDuration { get; private set; }
        public MediaElementState CurrentState { get; private set; }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                Open(async () => value.Scheme == "http" || value.Scheme == "https"
                    ? await http.GetByteArrayAsync(value)
                    : await File.ReadAllBytesAsync((await StorageFile.GetFileFromApplicationUriAsync(value)).path));
            }
        }

        public void SetSource(IRandomAccessStream stream, string mimeType)
        {
            Open(async () =>
            {
                var data = new MemoryStream();
                await stream.AsStream().CopyToAsync(data);
                return data.ToArray();
            });
        }

        public TimeSpan Position
        {
            get
            {
                var at = start + clock.Elapsed;
                return at < NaturalDuration.TimeSpan ? at : NaturalDuration.TimeSpan;
            }
            set { Go(CurrentState, value); }
        }

        public void Play()
        {
            if (NaturalDuration.HasTimeSpan && CurrentState != MediaElementState.Playing)
            {
                Go(MediaElementState.Playing, Position < NaturalDuration.TimeSpan ? Position : TimeSpan.Zero);
            }
        }

        public void Pause()
        {
            Go(MediaElementState.Paused, Position);
        }

        public void Stop()
        {
            Go(MediaElementState.Stopped, TimeSpan.Zero);
        }

        void Open(Func<Task<byte[]>> read)
        {
            int n = ++opening;
            NaturalDuration = default(Duration);
            Go(MediaElementState.Closed, TimeSpan.Zero);
            Task.Run(async () =>
            {
                string error = null;
                var duration = TimeSpan.Zero;
                try
                {
                    duration = Mp4Duration(await read());
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                Host.Post(() =>
                {
                    if (n != opening)
                    {
                        return;
                    }
                    if (error != null)
                    {
                        MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs(error));
                        return;
                    }
                    NaturalDuration = duration;
                    MediaOpened?.Invoke(this, new RoutedEventArgs());
                });
            });
        }

        // Sets state and position; while playing, the end comes when the rest of the duration has passed
        void Go(MediaElementState state, TimeSpan position)
        {
            start = position;
            int r = ++run;
            clock.Reset();
            if (state == MediaElementState.Playing)
            {
                clock.Start();
                var left = NaturalDuration.TimeSpan - position;
                Task.Delay(left > TimeSpan.Zero ? left : TimeSpan.Zero).ContinueWith(_ => Host.Post(() =>
                {
                    if (r == run)
                    {
                        Host.Post(() => MediaEnded?.Invoke(this, new RoutedEventArgs()));
                        Go(MediaElementState.Paused, NaturalDuration.TimeSpan);
                    }
                }));
            }
            if (CurrentState != state)
            {
                CurrentState = state;
                Host.Post(() => CurrentStateChanged?.Invoke(this, new RoutedEventArgs()));
            }
        }

        // moov/mvhd: version 0 has 32-bit timescale and duration at 12 and 16, version 1 64-bit times before them
        static TimeSpan Mp4Duration(byte[] data)
        {
            var mvhd = Box(Box(data, "moov"), "mvhd");
            bool v1 = mvhd[0] == 1;
            uint scale = BinaryPrimitives.ReadUInt32BigEndian(mvhd.AsSpan(v1 ? 20 : 12));
            ulong units = v1 ? BinaryPrimitives.ReadUInt64BigEndian(mvhd.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(mvhd.AsSpan(16));
            if (scale == 0)
            {
                throw new InvalidDataException("The mvhd box has no timescale");
            }
            return TimeSpan.FromSeconds((double)units / scale);
        }

        static byte[] Box(byte[] data, string type)
        {
            long at = 0;
            while (at + 8 <= data.Length)
            {
                long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)at));
                int head = 8;
                if (size == 1 && at + 16 <= data.Length)
                {
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan((int)at + 8));
                    head = 16;
                }
                else if (size == 0)
                {
                    size = data.Length - at;
                }
                if (size < head || at + size > data.Length)
                {
                    break;
                }
                if (Encoding.ASCII.GetString(data, (int)at + 4, 4) == type)
                {
                    return data.AsSpan((int)at + head, (int)size - head).ToArray();
                }
                at += size;
            }
            throw new InvalidDataException("No " + type + " box: not an MP4 video");
        }
    }

    // Runs no script; a page's window.external.notify comes through Host.Notify
    public sealed class WebView : FrameworkElement
    {
        const string UserAgent = "Mozilla/5.0 (Windows Phone 10.0; StandIn) AppleWebKit/537.36 (KHTML, like Gecko) Mobile Safari/537.36";

        public event EventHandler<NavigationEventArgs> LoadCompleted;
        public event EventHandler<NotifyEventArgs> ScriptNotify;

        public void NavigateToString(string text)
        {
            Host.Post(Completed);
        }

        // The page is read from the resolver; a failure raises no LoadCompleted
        public void NavigateToLocalStreamUri(Uri source, IUriToStreamResolver streamResolver)
        {
            Task.Run(async () =>
            {
                using (var page = await streamResolver.UriToStreamAsync(source))
                {
                    await ((RandomAccessStream)page).Stream.CopyToAsync(Stream.Null);
                }
                Host.Post(Completed);
            });
        }

        public Uri BuildLocalStreamUri(string contentIdentifier, string relativePath)
        {
            return new Uri("ms-local-stream://app_" + contentIdentifier + "/" + relativePath);
        }

        public Task<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments)
        {
            return Task.FromResult(scriptName == "eval" && arguments.SequenceEqual(new[] { "navigator.userAgent;" }) ? UserAgent : "");
        }

        void Completed()
        {
            LoadCompleted?.Invoke(this, new NavigationEventArgs());
        }

        internal void Notify(string value)
        {
            ScriptNotify?.Invoke(this, new NotifyEventArgs(value));
        }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public class RangeBase : Control
    {
        public double Maximum { get; set; }
        public double Value { get; set; }
    }
}

namespace Windows.Web
{
    public interface IUriToStreamResolver
    {
        IAsyncOperation<IInputStream> UriToStreamAsync(Uri uri);
    }
}
