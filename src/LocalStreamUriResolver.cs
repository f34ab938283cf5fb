/*
 * Serves content by taking each requested URI's absolute path and reading the matching entry from
 * an in-memory zip helper, returning the task as a Windows Runtime async operation.
 */
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Web;
using DraleRel.utils;

namespace DraleRel
{
    class LocalStreamUriResolver : IUriToStreamResolver
    {
        private InMemoryZipHelper _zipStream;

        public LocalStreamUriResolver(InMemoryZipHelper zipStream){
            _zipStream = zipStream;
        }

        public IAsyncOperation<IInputStream> UriToStreamAsync(Uri uri)
        {
            if (uri == null)
            {
                throw new Exception("URI cannot be null");
            }

            // Only the path part is used, so the URI's scheme, host and query have no effect on
            // which entry is read.
            string path = uri.AbsolutePath;
            
            return GetContent(path).AsAsyncOperation<IInputStream>();
        }

        private async Task<IInputStream> GetContent(string path)
        {

            try
            {
                return await _zipStream.getFileAsync(path);
            }
            catch (Exception)
            {
                // Any failure from the zip lookup is replaced by one generic exception without the
                // original as its inner exception.
                throw new Exception("Invalid path");
            }
            
        }

       
    }
}
