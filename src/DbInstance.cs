using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace DraleRel
{
    internal class DbInstance
    {
        string name;
        StorageFolder folder;
        List<Action> openers = new List<Action>();
        Dictionary<Type, DbTable> tables = new Dictionary<Type, DbTable>();
        ReaderWriterLockSlim bulkLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        object writeOrder = new object();
        Task lastWrite = Task.CompletedTask;

        public DbInstance(string name, StorageFolder folder)
        {
            this.name = name;
            this.folder = folder;
        }

        public TypeMap<T> Map<T>() where T : DBEntity
        {
            var map = new TypeMap<T>();
            openers.Add(() =>
            {
                var file = folder.CreateFileAsync(name + "." + typeof(T).Name, CreationCollisionOption.OpenIfExists).GetAwaiter().GetResult();
                tables[typeof(T)] = new TypedDbTable<T>(map.Indexes.ToArray(), file);
            });
            return map;
        }

        public void Initialize()
        {
            foreach (var open in openers)
            {
                open();
            }
        }

        public TypedDbTable<T> Table<T>() where T : DBEntity
        {
            return (TypedDbTable<T>)tables[typeof(T)];
        }

        public void BulkRead(Action action)
        {
            bulkLock.EnterReadLock();
            try
            {
                action();
            }
            finally
            {
                bulkLock.ExitReadLock();
            }
        }

        public void BulkWrite(Action action)
        {
            bulkLock.EnterWriteLock();
            try
            {
                action();
            }
            finally
            {
                bulkLock.ExitWriteLock();
            }
        }

        public Task BulkReadAsync(Action action)
        {
            return Task.Run(() => BulkRead(action));
        }

        // Writes run one after another, in the order in which they are handed over
        public Task BulkWriteAsync(Action action)
        {
            lock (writeOrder)
            {
                return lastWrite = lastWrite.ContinueWith(_ => BulkWrite(action), TaskScheduler.Default);
            }
        }

        public void Flush()
        {
            foreach (var table in tables.Values)
            {
                table.Flush();
            }
        }

        public void Dispose()
        {
            foreach (var table in tables.Values)
            {
                table.Dispose();
            }
        }
    }
}
