/*
 * Abstract base for a store table: subclasses supply table info, row count, deletion by key (sync,
 * async, typed or object key), compaction, purging, flushing and disposal.
 */
using System.Threading.Tasks;

namespace DraleRel
{
    internal abstract class DbTable
    {        
        public abstract TableInfo GetInfo();
        //database management
        public abstract void Compact();
        public abstract void Purge();
        public abstract int Count();
        public abstract Task DeleteByKeyAsync<K>(K key);
        public abstract void DeleteByKey(object key);
        public abstract void DeleteByKey<K>(K key);
        public abstract void Flush();
        public abstract void Dispose();
    }
}
