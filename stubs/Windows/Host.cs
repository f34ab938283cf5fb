// Stands in for the Windows Runtime's app model and UI thread so that the component runs off Windows:
// Host starts the app with one UI thread and its dispatcher queue, and gives the input a person and the OS would give.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Phone.UI.Input;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Windows
{
    public static class Host
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly List<Uri> launched = new List<Uri>();
        static Thread thread;
        static volatile MessageDialog dialog;

        internal static bool OnUIThread => Thread.CurrentThread == thread;

        internal static void Post(Action work)
        {
            queue.Add(work);
        }

        public static void Start(Application app = null)
        {
            lock (queue)
            {
                if (thread != null)
                {
                    throw new InvalidOperationException("The host has started already");
                }
                thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            }
            Application.current = app ?? new Application();
            Window.Current = new Window();
            thread.Start();
            RunAsync(() => { }).Wait();
        }

        // Posted work runs in order; what it throws goes to standard error
        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UIContext());
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }

        sealed class UIContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                Host.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnUIThread)
                {
                    d(state);
                }
                else
                {
                    RunAsync(() => d(state)).Wait();
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        public static Task RunAsync(Action action)
        {
            return RunAsync<object>(() =>
            {
                action();
                return null;
            });
        }

        public static Task<T> RunAsync<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        public static FrameworkElement Find(string name)
        {
            Func<FrameworkElement> find = () => (Window.Current.Content as FrameworkElement)?.FindName(name) as FrameworkElement;
            return OnUIThread ? find() : RunAsync(find).GetAwaiter().GetResult();
        }

        public static Task Tap(UIElement element)
        {
            return RunAsync(element.Tap);
        }

        public static Task Notify(WebView view, string value)
        {
            return RunAsync(() => view.Notify(value));
        }

        public static Task<bool> PressBack()
        {
            return RunAsync(HardwareButtons.PressBack);
        }

        public static MessageDialog Dialog
        {
            get { return dialog; }
            internal set { dialog = value; }
        }

        public static void Answer(string label)
        {
            var open = dialog ?? throw new InvalidOperationException("No dialog is open");
            open.Choose(label);
        }

        public static async Task Suspend()
        {
            var operation = new SuspendingOperation();
            await RunAsync(() => Application.Current.Suspend(new SuspendingEventArgs(operation)));
            operation.Release();
            await operation.Done.Task;
        }

        public static Task Resume()
        {
            return RunAsync(Application.Current.Resume);
        }

        public static IReadOnlyList<Uri> Launched
        {
            get
            {
                lock (launched)
                {
                    return launched.ToArray();
                }
            }
        }

        internal static void Launch(Uri uri)
        {
            lock (launched)
            {
                launched.Add(uri);
            }
        }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class SuspendingEventArgs
    {
        internal SuspendingEventArgs(SuspendingOperation operation)
        {
            SuspendingOperation = operation;
        }

        public SuspendingOperation SuspendingOperation { get; }
    }

    // Done once the raise and every deferral taken have completed
    public sealed class SuspendingOperation
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        int pending = 1;

        internal SuspendingOperation()
        {
        }

        public DateTimeOffset Deadline { get; } = DateTimeOffset.Now.AddSeconds(5);

        public SuspendingDeferral GetDeferral()
        {
            Interlocked.Increment(ref pending);
            return new SuspendingDeferral(this);
        }

        internal void Release()
        {
            if (Interlocked.Decrement(ref pending) == 0)
            {
                Done.SetResult(true);
            }
        }
    }

    public sealed class SuspendingDeferral
    {
        SuspendingOperation operation;

        internal SuspendingDeferral(SuspendingOperation operation)
        {
            this.operation = operation;
        }

        public void Complete()
        {
            Interlocked.Exchange(ref operation, null)?.Release();
        }
    }
}

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }

    public sealed class CoreApplicationView
    {
        internal CoreApplicationView()
        {
        }

        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Normal = 0
    }

    public delegate void DispatchedHandler();

    public sealed class CoreWindow
    {
        internal CoreWindow()
        {
        }

        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }

    public sealed class CoreDispatcher
    {
        internal CoreDispatcher()
        {
        }

        public bool HasThreadAccess => Host.OnUIThread;

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            return new AsyncAction(Host.RunAsync(() => agileCallback()));
        }
    }
}
