using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Data.Json;
using Windows.Security.Cryptography.Core;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace DraleRel.utils
{
    internal static class MiscUtils
    {
        // The form in which DBObjectContainer's comparers know an index value
        public static object ToPrimitiveType(this object value)
        {
            if (value is Enum)
            {
                return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            }
            if (value is DateTime)
            {
                return ((DateTime)value).Ticks;
            }
            return value;
        }

        public static bool ByteArraysEquals(byte[] a, byte[] b)
        {
            return a != null && b != null && a.SequenceEqual(b);
        }

        public static byte[] CombineByteArrays(byte[][] arrays)
        {
            return arrays.SelectMany(a => a).ToArray();
        }

        public static string getHardwareId()
        {
            return new EasClientDeviceInformation().Id.ToString();
        }

        public static async Task ExecuteInUIThreadAsync(this Action action)
        {
            var dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
            if (dispatcher.HasThreadAccess)
            {
                action();
            }
            else
            {
                await dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => action());
            }
        }

        public static UIElement CurrentContent
        {
            get { return Window.Current.Content; }
            set { Window.Current.Content = value; }
        }

        public static async Task<string> GetFileMD5Async(StorageFile file)
        {
            var data = new MemoryStream();
            using (var stream = (await file.OpenReadAsync()).AsStream())
            {
                await stream.CopyToAsync(data);
            }
            var hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).HashData(data.ToArray().AsBuffer()).ToArray();
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        // The IANA id of the local zone: its row is found by the exact Windows id, else by the standard offset
        public static string GetCurrentCLDRTimeZone()
        {
            var local = TimeZoneInfo.Local;
            string windowsId;
            if (!TimeZoneInfo.TryConvertIanaIdToWindowsId(local.Id, out windowsId))
            {
                windowsId = local.Id;
            }
            var row = TZMap.WindowsIanaMap.FirstOrDefault(m => m.Windows == windowsId)
                ?? TZMap.WindowsIanaMap.FirstOrDefault(m => TimeSpan.Parse(m.UtcOffset.TrimStart('+')) == local.BaseUtcOffset);
            return row == null ? local.Id : row.Olson;
        }

        public static void Merge(this Dictionary<string, string> into, Dictionary<string, string> from)
        {
            foreach (var kv in from)
            {
                into[kv.Key] = kv.Value;
            }
        }

        // "a[b][0][c]" keys become nested objects; a level whose keys are all numbers becomes an array
        public static JsonObject DictionaryToJson(this Dictionary<string, string> dict)
        {
            var tree = new Dictionary<string, object>();
            foreach (var kv in dict)
            {
                var path = kv.Key.Replace("]", "").Split('[');
                var node = tree;
                for (int i = 0; i < path.Length - 1; i++)
                {
                    object child;
                    if (!node.TryGetValue(path[i], out child) || !(child is Dictionary<string, object>))
                    {
                        node[path[i]] = child = new Dictionary<string, object>();
                    }
                    node = (Dictionary<string, object>)child;
                }
                node[path[path.Length - 1]] = kv.Value;
            }
            return (JsonObject)ToJsonValue(tree, true);
        }

        static IJsonValue ToJsonValue(object node, bool root = false)
        {
            var dict = node as Dictionary<string, object>;
            if (dict == null)
            {
                return JsonValue.CreateStringValue((string)node);
            }
            int index;
            if (!root && dict.Keys.All(k => int.TryParse(k, out index)))
            {
                var array = new JsonArray();
                foreach (var kv in dict.OrderBy(kv => int.Parse(kv.Key)))
                {
                    array.Add(ToJsonValue(kv.Value));
                }
                return array;
            }
            var obj = new JsonObject();
            foreach (var kv in dict)
            {
                obj.SetNamedValue(kv.Key, ToJsonValue(kv.Value));
            }
            return obj;
        }

        public static bool TryGetNamedValue<T>(this JsonObject obj, string name, out T value, T defaultValue)
        {
            IJsonValue json;
            if (obj.TryGetValue(name, out json) && json != null)
            {
                object found = null;
                switch (json.ValueType)
                {
                    case JsonValueType.Number:
                        found = json.GetNumber();
                        break;
                    case JsonValueType.Boolean:
                        found = json.GetBoolean();
                        break;
                    case JsonValueType.String:
                        found = json.GetString();
                        break;
                    case JsonValueType.Object:
                        found = json.GetObject();
                        break;
                }
                if (found is T)
                {
                    value = (T)found;
                    return true;
                }
            }
            value = defaultValue;
            return false;
        }

        public static T GetNamedValue<T>(this JsonObject obj, string name)
        {
            T value;
            if (!obj.TryGetNamedValue(name, out value, default(T)))
            {
                throw new ArgumentException("Missing or mistyped JSON member " + name);
            }
            return value;
        }

        public static long ConvertToTimestamp(this DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeMilliseconds();
        }

        public static DateTime ConvertFromTimestamp(this double timestamp)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds((long)timestamp).LocalDateTime;
        }
    }
}
