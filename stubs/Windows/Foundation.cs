// Stands in for the Windows Runtime (Windows.Foundation and its .NET interop) so that the component runs off Windows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
    }

    public interface IAsyncOperation<TResult>
    {
    }

    public interface IStringable
    {
        string ToString();
    }

    public struct Rect
    {
        internal Rect(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    // The stand-in's async operations are tasks
    sealed class AsyncAction : IAsyncAction
    {
        internal readonly Task Task;

        internal AsyncAction(Task task)
        {
            Task = task;
        }
    }

    sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;

        internal AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet
    {
        bool ContainsKey(string key);
        object this[string key] { get; set; }
    }
}

namespace Windows.Foundation.Metadata
{
    public enum ThreadingModel
    {
        Both = 3
    }

    public enum MarshalingType
    {
        Agile = 2
    }

    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version)
        {
        }
    }

    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version)
        {
        }

        public ActivatableAttribute(Type type, uint version)
        {
        }
    }

    public sealed class StaticAttribute : Attribute
    {
        public StaticAttribute(Type type, uint version)
        {
        }
    }

    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model)
        {
        }
    }

    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior)
        {
        }
    }

    public sealed class ExclusiveToAttribute : Attribute
    {
        public ExclusiveToAttribute(Type typeName)
        {
        }
    }

    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k)
        {
        }
    }

    public sealed class OverloadAttribute : Attribute
    {
        public OverloadAttribute(string method)
        {
        }
    }

    public static class ApiInformation
    {
        // The stand-in is a phone
        public static bool IsApiContractPresent(string contractName, ushort majorVersion)
        {
            return contractName == "Windows.Phone.PhoneContract";
        }

        public static bool IsApiContractPresent(string contractName, ushort majorVersion, ushort minorVersion)
        {
            return IsApiContractPresent(contractName, majorVersion);
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            return new AsyncOperation<TResult>(source);
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task.GetAwaiter();
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return ((AsyncAction)source).Task.GetAwaiter();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public struct EventRegistrationToken
    {
        internal long Value;
    }

    public sealed class EventRegistrationTokenTable<T> where T : class
    {
        readonly List<KeyValuePair<EventRegistrationToken, T>> handlers = new List<KeyValuePair<EventRegistrationToken, T>>();
        long next;

        public T InvocationList
        {
            get
            {
                lock (handlers)
                {
                    return (T)(object)Delegate.Combine(handlers.Select(h => (Delegate)(object)h.Value).ToArray());
                }
            }
        }

        public EventRegistrationToken AddEventHandler(T handler)
        {
            lock (handlers)
            {
                var token = new EventRegistrationToken { Value = ++next };
                handlers.Add(new KeyValuePair<EventRegistrationToken, T>(token, handler));
                return token;
            }
        }

        public void RemoveEventHandler(T handler)
        {
            lock (handlers)
            {
                int i = handlers.FindLastIndex(h => h.Value.Equals(handler));
                if (i >= 0)
                {
                    handlers.RemoveAt(i);
                }
            }
        }
    }

    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ByteBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ByteBuffer)source).Data.Clone();
        }
    }
}
