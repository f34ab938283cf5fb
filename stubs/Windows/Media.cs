// Stands in for UWP XAML media (Windows.UI, Windows.UI.Xaml.Media) so that the component runs off Windows:
// nothing is drawn; a storyboard sets the end value of its opacity animations at once.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Storage.Streams;

namespace Windows.UI
{
    public struct Color
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color White => Color.FromArgb(255, 255, 255, 255);
    }
}

namespace Windows.UI.Xaml.Media
{
    public enum MediaElementState
    {
        Closed = 0,
        Playing = 3,
        Paused = 4,
        Stopped = 5
    }

    public class Brush : DependencyObject
    {
        internal Brush()
        {
        }
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
        }
    }

    public class ImageSource : DependencyObject
    {
        internal ImageSource()
        {
        }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        public void SetSource(IRandomAccessStream streamSource)
        {
            streamSource.AsStream().CopyTo(Stream.Null);
        }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal string TargetProperty;

        internal Timeline()
        {
        }

        public Duration Duration { get; set; }
        // Begin sets the end value at once and holds none, so this changes nothing here
        public FillBehavior FillBehavior { get; set; }
    }

    public enum FillBehavior
    {
        HoldEnd = 0,
        Stop = 1
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    public sealed class Storyboard : Timeline
    {
        public IList<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTarget(Timeline element, DependencyObject value)
        {
            element.Target = value;
        }

        public static void SetTargetProperty(Timeline element, string path)
        {
            element.TargetProperty = path;
        }

        public void Begin()
        {
            foreach (var animation in Children.OfType<DoubleAnimation>())
            {
                if (animation.Target is UIElement element && animation.TargetProperty == "Opacity" && animation.To.HasValue)
                {
                    element.Opacity = animation.To.Value;
                }
            }
        }
    }
}
