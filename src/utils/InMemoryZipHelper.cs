using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DraleRel.utils
{
    // Holds the entries of a zip file in memory, by their path inside the zip
    internal class InMemoryZipHelper
    {
        StorageFile file;
        Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();

        public InMemoryZipHelper(StorageFile file)
        {
            this.file = file;
        }

        public async Task Load()
        {
            using (var stream = (await file.OpenReadAsync()).AsStream())
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (var entry in zip.Entries)
                {
                    var data = new MemoryStream();
                    using (var entryStream = entry.Open())
                    {
                        await entryStream.CopyToAsync(data);
                    }
                    entries[entry.FullName.Replace('\\', '/')] = data.ToArray();
                }
            }
        }

        public Task<IInputStream> getFileAsync(string path)
        {
            return Task.FromResult(new MemoryStream(entries[Uri.UnescapeDataString(path).TrimStart('/')]).AsInputStream());
        }
    }
}
