// Stands in for the Windows Runtime's storage (Windows.Storage and its .NET interop) so that the component runs off Windows.
// The local folder is a plain folder (STANDIN_LOCAL_FOLDER, else "standin-local" in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        OpenIfExists = 3
    }

    public enum NameCollisionOption
    {
        GenerateUniqueName = 0
    }

    public enum FileAccessMode
    {
        ReadWrite = 1
    }

    public interface IStorageItem
    {
        string Name { get; }
        Task DeleteAsync();
    }

    public interface IStorageFile : IStorageItem
    {
    }

    public interface IStorageFolder : IStorageItem
    {
    }

    public sealed class ApplicationData
    {
        ApplicationData()
        {
            var path = Environment.GetEnvironmentVariable("STANDIN_LOCAL_FOLDER") ?? Path.Combine(Path.GetTempPath(), "standin-local");
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            Directory.CreateDirectory(path);
            LocalFolder = new StorageFolder(path);
            LocalSettings = new ApplicationDataContainer(new SettingsFile(Path.Combine(path, "settings.json")));
        }

        public static ApplicationData Current { get; } = new ApplicationData();
        public StorageFolder LocalFolder { get; }
        public ApplicationDataContainer LocalSettings { get; }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(IPropertySet values)
        {
            Values = values;
        }

        public IPropertySet Values { get; }
    }

    // The settings as a JSON file, written on every change
    sealed class SettingsFile : IPropertySet
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal SettingsFile(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            }
        }

        public bool ContainsKey(string key)
        {
            lock (values)
            {
                return values.ContainsKey(key);
            }
        }

        public object this[string key]
        {
            get
            {
                lock (values)
                {
                    return values[key];
                }
            }
            set
            {
                lock (values)
                {
                    values[key] = (string)value;
                    File.WriteAllText(path, JsonSerializer.Serialize(values));
                }
            }
        }

        internal string GetOrAdd(string key, Func<string> create)
        {
            lock (values)
            {
                if (!values.ContainsKey(key))
                {
                    this[key] = create();
                }
                return values[key];
            }
        }
    }

    public sealed class StorageFolder : IStorageFolder
    {
        internal readonly string path;

        internal StorageFolder(string path)
        {
            this.path = path;
        }

        public string Name => Path.GetFileName(path);

        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            return Task.Run(() => new StorageFolder(Directory.CreateDirectory(Path.Combine(path, desiredName)).FullName));
        }

        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return Task.Run(() =>
            {
                var file = Path.Combine(path, desiredName);
                File.Open(file, FileMode.OpenOrCreate).Dispose();
                return new StorageFile(file);
            });
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            return Task.Run(() => new StorageFile(StorageFile.Existing(Path.Combine(path, name))));
        }

        public Task<IStorageItem> GetItemAsync(string name)
        {
            return Task.Run(() =>
            {
                var item = Path.Combine(path, name);
                return Directory.Exists(item) ? new StorageFolder(item) : (IStorageItem)new StorageFile(StorageFile.Existing(item));
            });
        }

        public Task<IReadOnlyList<IStorageItem>> GetItemsAsync()
        {
            return Task.Run(() => (IReadOnlyList<IStorageItem>)Directory.GetDirectories(path).Select(d => (IStorageItem)new StorageFolder(d))
                .Concat(Directory.GetFiles(path).Select(f => new StorageFile(f))).ToList());
        }

        public Task DeleteAsync()
        {
            return Task.Run(() =>
            {
                if (!Directory.Exists(path))
                {
                    throw new FileNotFoundException("No such folder", path);
                }
                Directory.Delete(path, true);
            });
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal readonly string path;

        internal StorageFile(string path)
        {
            this.path = path;
        }

        public string Name => Path.GetFileName(path);
        public string FileType => Path.GetExtension(path);

        internal static string Existing(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No such file", path);
            }
            return path;
        }

        // ms-appdata:///local/<path> names a file under the local folder; \ or %5C may stand for /
        public static Task<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            return Task.Run(() =>
            {
                var path = Uri.UnescapeDataString(uri.AbsolutePath).Replace('\\', '/');
                if (uri.Scheme != "ms-appdata" || !path.StartsWith("/local/"))
                {
                    throw new ArgumentException("Not an ms-appdata:///local/ URI: " + uri);
                }
                return new StorageFile(Existing(Path.Combine(ApplicationData.Current.LocalFolder.path, path.Substring(7))));
            });
        }

        // Read and write, not truncated
        public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.Run(() => (IRandomAccessStream)new RandomAccessStream(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)));
        }

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            return Task.Run(() => (IRandomAccessStreamWithContentType)new RandomAccessStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)));
        }

        public Task<BasicProperties> GetBasicPropertiesAsync()
        {
            return Task.Run(() =>
            {
                var info = new FileInfo(path);
                return new BasicProperties((ulong)info.Length, info.LastWriteTime);
            });
        }

        // A clash gets "name (2).ext", "name (3).ext", ...
        public Task<StorageFile> CopyAsync(IStorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
        {
            return Task.Run(() =>
            {
                var folder = ((StorageFolder)destinationFolder).path;
                var target = Path.Combine(folder, desiredNewName);
                for (int i = 2; File.Exists(target); i++)
                {
                    target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(desiredNewName)} ({i}){Path.GetExtension(desiredNewName)}");
                }
                File.Copy(Existing(path), target);
                return new StorageFile(target);
            });
        }

        public Task<StorageFolder> GetParentAsync()
        {
            return Task.FromResult(new StorageFolder(Path.GetDirectoryName(path)));
        }

        public Task DeleteAsync()
        {
            return Task.Run(() => File.Delete(Existing(path)));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size, DateTimeOffset dateModified)
        {
            Size = size;
            DateModified = dateModified;
        }

        public ulong Size { get; }
        public DateTimeOffset DateModified { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public interface IInputStream : IDisposable
    {
    }

    public interface IRandomAccessStream : IInputStream
    {
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
    }

    sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Data;

        internal ByteBuffer(byte[] data)
        {
            Data = data;
        }
    }

    // The stand-in's streams are .NET streams
    sealed class RandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Stream;

        internal RandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream)
        {
            return ((RandomAccessStream)windowsRuntimeStream).Stream;
        }

        public static IInputStream AsInputStream(this Stream stream)
        {
            return new RandomAccessStream(stream);
        }

        public static IRandomAccessStream AsRandomAccessStream(this Stream stream)
        {
            return new RandomAccessStream(stream);
        }
    }

    public static class WindowsRuntimeStorageExtensions
    {
        // For write at position 0, not truncated
        public static Task<Stream> OpenStreamForWriteAsync(this IStorageFile windowsRuntimeFile)
        {
            return Task.Run(() => (Stream)new FileStream(((StorageFile)windowsRuntimeFile).path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
        }
    }
}
