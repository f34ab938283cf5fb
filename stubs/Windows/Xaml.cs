// Stands in for UWP XAML (Windows.UI.Xaml) so that the component runs off Windows: elements hold their
// properties and raise their events on the UI thread; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.UI.Xaml.Input;

namespace Windows.UI.Xaml
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom
    }

    public enum TextWrapping
    {
        Wrap = 2
    }

    public enum GridUnitType
    {
        Star = 2
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type)
        {
        }
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
        {
        }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
            HasTimeSpan = true;
        }

        public static implicit operator Duration(TimeSpan timeSpan) => new Duration(timeSpan);

        public bool HasTimeSpan { get; }
        public TimeSpan TimeSpan { get; }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public sealed class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        internal ExceptionRoutedEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }

    public sealed class SizeChangedEventArgs : RoutedEventArgs
    {
        internal SizeChangedEventArgs()
        {
        }
    }

    public class Application
    {
        internal static Application current;

        public static Application Current => current ?? throw new InvalidOperationException("No application runs");

        public event EventHandler<SuspendingEventArgs> Suspending;
        public event EventHandler<object> Resuming;

        internal void Suspend(SuspendingEventArgs e)
        {
            Suspending?.Invoke(this, e);
        }

        internal void Resume()
        {
            Resuming?.Invoke(this, null);
        }
    }

    public sealed class Window
    {
        UIElement content;

        internal Window()
        {
        }

        public static Window Current { get; internal set; }
        public Rect Bounds { get; } = new Rect(1280, 720);

        // The old content gets Unloaded, the new one Loaded, both later on the UI thread
        public UIElement Content
        {
            get { return content; }
            set
            {
                var old = content;
                content = value;
                if (old != value)
                {
                    (old as FrameworkElement)?.PostLoaded(false);
                    (value as FrameworkElement)?.PostLoaded(true);
                }
            }
        }
    }

    public class DependencyObject
    {
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public bool IsTapEnabled { get; set; } = true;
        public event EventHandler<TappedRoutedEventArgs> Tapped;

        internal void Tap()
        {
            if (IsTapEnabled)
            {
                Tapped?.Invoke(this, new TappedRoutedEventArgs());
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public Thickness Margin { get; set; }
        public event EventHandler<RoutedEventArgs> Loaded;
        public event EventHandler<RoutedEventArgs> Unloaded;

        // Raised by layout, which the stand-in has not
        public event EventHandler<SizeChangedEventArgs> SizeChanged
        {
            add { }
            remove { }
        }

        internal virtual IEnumerable<UIElement> Kids => new UIElement[0];

        // This element or a descendant of that name
        public object FindName(string name)
        {
            if (Name == name)
            {
                return this;
            }
            foreach (var kid in Kids)
            {
                var found = (kid as FrameworkElement)?.FindName(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal void PostLoaded(bool loaded)
        {
            Host.Post(() => (loaded ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs()));
        }
    }

    // Ticks on the UI thread every Interval while enabled
    public sealed class DispatcherTimer
    {
        Timer timer;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled => timer != null;
        public event EventHandler<object> Tick;

        public void Start()
        {
            Stop();
            Timer started = null;
            started = timer = new Timer(_ => Host.Post(() =>
            {
                if (timer == started)
                {
                    Tick?.Invoke(this, null);
                }
            }), null, Interval, Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public sealed class TappedRoutedEventArgs : RoutedEventArgs
    {
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public sealed class NavigationEventArgs
    {
        internal NavigationEventArgs()
        {
        }
    }
}
