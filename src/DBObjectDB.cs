/*
 * Keeps a table of entities in one file as a run of records, each a fixed-size header followed by
 * the DataContract-serialized object, with an MD5 hash in the header checked on every read.
 * Opening scans the file once to build an in-memory map from primary key to a container holding
 * the header and index values; objects are then read from disk on demand. Saves append new records
 * or overwrite same-sized ones in place, deletes only flag the header, and Compact rewrites the
 * file without flagged records. A ReaderWriterLockSlim guards the map, and a lock on the stream
 * serializes file access.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using DraleRel.utils;
using Windows.Storage.Streams;

using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.InteropServices.WindowsRuntime;

namespace DraleRel {
    class TypedDbTable<T>:DbTable where T:DBEntity {

        /// <summary>
        /// Every container of this table shares these delegates. They reference the fileStream and
        /// hashProvider fields, so they use whatever stream the table currently has open.
        /// </summary>
        Action<DBObjectContainer> _writeAction;
        Func<DBObjectContainer,object> _readAction;
        bool disposed = false;
        /// <summary>
        /// Guards the table map. Index queries receive it too, so their scans exclude concurrent
        /// saves and deletes.
        /// </summary>
        ReaderWriterLockSlim tableLock = new ReaderWriterLockSlim();
        string[] indexes;
        public Dictionary<object,DBObjectContainer> table = new Dictionary<object,DBObjectContainer>();
        Stream fileStream;
        StorageFile _file;
        HashAlgorithmProvider hashProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);

        public TypedDbTable(string[] indexNames,StorageFile file) {
            _file = file;
            indexes = indexNames;
            // The write path depends on the header's state; a FileOffset of -1 means the record
            // has never been written.
            _writeAction = (cont) => {
                if(cont.Object == null)
                    return;

                if(cont.Header.FileOffset==-1) {
                    // A record deleted before it was ever written needs nothing on disk.
                    if(cont.Header.Deleted)
                        return;
                    var objData= Serialize((T)cont.Object);
                    cont.Header.DataSize = objData.Length;
                    cont.Header.Hash = hashProvider.HashData(objData.AsBuffer()).ToArray();
                    lock(fileStream) {
                        // The offset is taken inside the lock so two concurrent appends cannot
                        // claim the same end position; it is set before the header is serialized
                        // and written.
                        cont.Header.FileOffset = fileStream.Length;
                        fileStream.Seek(cont.Header.FileOffset,SeekOrigin.Begin);
                        fileStream.Write(cont.Header.Serialize(),0,DBObjectHeader.Length);
                        fileStream.Write(objData,0,objData.Length);
                        fileStream.Flush();
                    }
                }
                else {
                    // Deletion rewrites only the header, now flagged Deleted; the data bytes stay
                    // in the file until Compact.
                    if(cont.Header.Deleted) {
                        lock(fileStream) {
                            fileStream.Seek(cont.Header.FileOffset,SeekOrigin.Begin);
                            fileStream.Write(cont.Header.Serialize(),0,DBObjectHeader.Length);
                            fileStream.Flush();
                        }
                    }
                    else {
                        var objData = Serialize((T)cont.Object);
                        var hash = hashProvider.HashData(objData.AsBuffer()).ToArray();
                        // At the same size the record can be overwritten in place, and an
                        // unchanged hash means there is nothing to write.
                        if(objData.Length==cont.Header.DataSize) {

                            if(MiscUtils.ByteArraysEquals(cont.Header.Hash,hash))
                                return;

                            cont.Header.Hash = hash;
                            lock(fileStream) {
                                fileStream.Seek(cont.Header.FileOffset,SeekOrigin.Begin);
                                fileStream.Write(cont.Header.Serialize(),0,DBObjectHeader.Length);
                                fileStream.Write(objData,0,objData.Length);
                                fileStream.Flush();
                            }
                        }
                        else {
                            // At a different size the new version is appended, and the copied old
                            // header is rewritten with Deleted set so a later scan skips the stale
                            // record. For example, a 200-byte record that grows to 240 bytes
                            // leaves its old 200 bytes as dead space until Compact.
                            var oldHeader = new DBObjectHeader(cont.Header);
                            cont.Header.DataSize = objData.Length;
                            cont.Header.Hash = hash;
                            lock(fileStream) {
                                cont.Header.FileOffset = fileStream.Length;
                                fileStream.Seek(cont.Header.FileOffset,SeekOrigin.Begin);
                                fileStream.Write(cont.Header.Serialize(),0,DBObjectHeader.Length);
                                fileStream.Write(objData,0,objData.Length);
                                oldHeader.Deleted = true;
                                fileStream.Seek(oldHeader.FileOffset,SeekOrigin.Begin);
                                fileStream.Write(oldHeader.Serialize(),0,DBObjectHeader.Length);

                                fileStream.Flush();
                            }
                        }
                    }
                }
            };
            _readAction =(cont) => {
                // Nothing has been written yet, so there is no object to read.
                if(cont.Header.FileOffset == -1)
                    return null;
                var objOffset = cont.Header.FileOffset+DBObjectHeader.Length;
                var fData = new byte[cont.Header.DataSize];
                lock(fileStream) {
                    fileStream.Seek(objOffset,SeekOrigin.Begin);
                    fileStream.Read(fData,0,cont.Header.DataSize);
                }
                // The bytes read back must hash to the value stored at write time, otherwise an
                // exception stops the load.
                if(!MiscUtils.ByteArraysEquals(hashProvider.HashData(fData.AsBuffer()).ToArray(),cont.Header.Hash)) {
                    throw new Exception("Db is corrupted");
                }
                return Deserialize(fData);
            };

            // Opening scans the whole file, so construction blocks until every live record has
            // been read and indexed.
            init();
        }

        /// <summary>
        /// Closes the stream and empties the map under the write lock. Methods that check the flag
        /// reopen the file through init on their next call. The return inside try still releases
        /// the lock through finally.
        /// </summary>
        public override void Dispose() {
            try {
                tableLock.EnterWriteLock();
                if(disposed)
                    return;
                if(fileStream!=null) {
                    fileStream.Dispose();
                    fileStream = null;
                }
                disposed = true;
                table.Clear();


                GC.Collect();
            }
            finally {

                tableLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Rebuilds the in-memory map from the file. It reopens the stream synchronously and walks
        /// the records from offset 0.
        /// </summary>
        private void init() {
            try {
                tableLock.EnterWriteLock();
                disposed = false;
                table.Clear();
                if(fileStream!=null)
                    fileStream.Dispose();
                fileStream = _file.OpenAsync(FileAccessMode.ReadWrite).GetAwaiter().GetResult().AsStream();

                // A file no longer than one header holds no complete record and is treated as
                // empty.
                if(fileStream.Length>DBObjectHeader.Length) {
                    fileStream.Seek(0,SeekOrigin.Begin);

                    DBObjectContainer container = null;
                    do {
                        container = new DBObjectContainer(_writeAction,_readAction);
                        // The second argument passes the stream position where this header starts.
                        container.Header.Deserialize(fileStream,fileStream.Position);
                        if(!container.Header.Deleted) {
                            // Deleted records are skipped. Live ones are loaded once to compute
                            // their index values and primary key, then the cached object is
                            // dropped so only headers and index values stay in memory.
                            container.LoadObject();
                            foreach(var index in indexes) {
                                container.Indexes.Add(index,((T)container.Object).GetIndex(index));
                            }

                            // Dictionary.Add throws if two live records in the file share a
                            // primary key.
                            table.Add(((T)container.Object).GetPrimaryKey(),container);
                            container.Object = null;
                        }
                        // Jumps past this record's data; the loop ends when that end position
                        // equals the file length. With header length H, offset 0 and size 50, the
                        // next record starts at H+50.
                        fileStream.Seek(container.Header.FileOffset+DBObjectHeader.Length+container.Header.DataSize,SeekOrigin.Begin);
                    }
                    while((container.Header.FileOffset+DBObjectHeader.Length+container.Header.DataSize)!=fileStream.Length);
                }
            }

            finally {

                tableLock.ExitWriteLock();
            }
        }
        public override void Flush() {
            if(disposed) {
                init();
            }
            lock(fileStream)
                fileStream.Flush();
        }

        public override TableInfo GetInfo() {
            if(disposed) {
                init();
            }
            // Both figures are the raw file length, including space held by deleted records.
            return new TableInfo() { DataSize = fileStream.Length,EffectiveDataSize = fileStream.Length };
        }

        public List<T> LoadAll() {
            if(disposed) {
                init();
            }
            var res = new List<T>();
            tableLock.EnterReadLock();
            try {
                foreach(var kv in table) {
                    // Each result is a deep copy, so callers can change it without touching the
                    // cached object or its index values.
                    res.Add(DeepCopy((T)kv.Value.Object));
                }
            }
            finally {

                tableLock.ExitReadLock();
            }
            return res;
        }
        /// <summary>
        /// Copies every non-deleted header and its data into a buffer the size of the file,
        /// truncates the file, writes the buffer back, then re-runs init to rebuild the map from
        /// the rewritten file.
        /// </summary>
        public override void Compact() {
            if(disposed) {
                init();
            }
            if(fileStream.Length>DBObjectHeader.Length) {
                lock(fileStream) {
                    fileStream.Seek(0,SeekOrigin.Begin);
                    var compactedData = new byte[fileStream.Length];
                    int index = 0;
                    DBObjectHeader objHeader;
                    do {
                        objHeader = new DBObjectHeader();
                        var headerData = new byte[DBObjectHeader.Length];
                        fileStream.Read(headerData,0,DBObjectHeader.Length);
                        objHeader.Deserialize(headerData,fileStream.Position-DBObjectHeader.Length);
                        if(!objHeader.Deleted) {
                            // Header bytes are copied unchanged. Deleted records add nothing, so
                            // index ends as the compacted length.
                            System.Buffer.BlockCopy(headerData,0,compactedData,index,headerData.Length);
                            index += headerData.Length;

                            var objectData = new byte[objHeader.DataSize];
                            fileStream.Read(objectData,0,objHeader.DataSize);
                            System.Buffer.BlockCopy(objectData,0,compactedData,index,objectData.Length);
                            index += objectData.Length;
                        }
                        fileStream.Seek(objHeader.FileOffset+DBObjectHeader.Length+objHeader.DataSize,SeekOrigin.Begin);
                    }
                    while((objHeader.FileOffset+DBObjectHeader.Length+objHeader.DataSize)!=fileStream.Length);
                    fileStream.SetLength(0);
                    fileStream.Flush();
                    fileStream.Seek(0,SeekOrigin.Begin);
                    fileStream.Write(compactedData,0,index);
                    fileStream.Flush();
                }
                // Runs outside the stream lock; init takes the table write lock and replaces the
                // stream.
                init();
            }
        }
        /// <summary>
        /// Truncates the file to zero and rebuilds, leaving an empty table.
        /// </summary>
        public override void Purge() {
            if(disposed) {
                init();
            }
            lock(fileStream) {
                fileStream.SetLength(0);
                fileStream.Flush();
            }
            init();
        }

        public override int Count() {
            if(disposed) {
                init();
            }
            tableLock.EnterReadLock();
            int res = 0;
            try {
                res = table.Count;
            }
            finally {
                tableLock.ExitReadLock();
            }
            return res;
        }
        /// <summary>
        /// Runs the synchronous delete on the thread pool.
        /// </summary>
        public override Task DeleteByKeyAsync<K>(K key) {
            return Task.Run(()=> {
                DeleteByKey(key);
            });
        }
        /// <summary>
        /// Removes the key from the map first, then flags the header and rewrites it through the
        /// write action. A missing key does nothing.
        /// </summary>
        public override void DeleteByKey(object key) {
            if(disposed) {
                init();
            }
            tableLock.EnterWriteLock();
            try {
                if(table.ContainsKey(key)) {
                    var objCont = table[key];
                    table.Remove(key);
                    objCont.Header.Deleted = true;
                    objCont.SaveObject();
                }
            }
            finally {
                tableLock.ExitWriteLock();
            }
        }
        public override void DeleteByKey<K>(K key) {
            // The key is boxed, so it matches only a stored key of the same type: an int 5 does
            // not find a record whose key is a long 5.
            DeleteByKey((object)key);
        }
        public IndexQuery<T,I1> IndexQueryByKey<I1>(string indexName,I1 val) {
            if(disposed) {
                init();
            }
            // Queries get this table's lock, so their scan of the map is read-locked like other
            // readers.
            return new IndexQuery<T,I1>(this,indexName,tableLock).Key(val);
        }

        public IndexQuery<T,I1> IndexQuery<I1>(string indexName) {
            if(disposed) {
                init();
            }
            return new IndexQuery<T,I1>(this,indexName,tableLock);
        }

        public TwoKeyIndexQuery<T,I1,I2> IndexQuery<I1,I2>(string indexName) {
            if(disposed) {
                init();
            }
            return new TwoKeyIndexQuery<T,I1,I2>(this,indexName,tableLock);
        }

        public T LoadByKey(object key) {
            if(disposed) {
                init();
            }
            tableLock.EnterReadLock();
            try {
                if(table.ContainsKey(key)) {
                    // Reading Object may load and hash-check the record from the file, and the
                    // returned copy is independent of the cache. A missing key gives default(T).
                    return DeepCopy((T)table[key].Object);
                }
                return default(T);
            }
            finally {
                tableLock.ExitReadLock();
            }
        }
        public T LoadByKey<K>(K key) {
            return LoadByKey((object)key);
        }
        public Task<T> LoadByKeyAsync<K>(K key) {
            return Task.Run(() => {
                return LoadByKey(key);
            });
        }

        /// <summary>
        /// Creates a new serializer per call. Both directions use type T, so a round trip
        /// reproduces the object.
        /// </summary>
        private T Deserialize(byte[] buffer) {
            using(var stream = new MemoryStream(buffer)) {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }
        private byte[] Serialize(T obj) {
            using(var stream = new MemoryStream()) {
                new DataContractSerializer(typeof(T)).WriteObject(stream,obj);
                stream.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A serialize-then-deserialize copy, used so callers never hold the cached instance.
        /// </summary>
        private T DeepCopy(T source) {
            return Deserialize(Serialize(source));
        }

        /// <summary>
        /// Inserts or updates by primary key under the write lock.
        /// </summary>
        public void Save(T obj) {
            if(disposed) {
                init();
            }
            tableLock.EnterWriteLock();
            try {
                var primKey = obj.GetPrimaryKey();
                if(table.ContainsKey(primKey)) {
                    var dbObj = table[primKey];
                    // Compares the MD5 of the new serialization with the stored hash, so an
                    // unchanged object leaves the cache, the index values and the file untouched.
                    if(!MiscUtils.ByteArraysEquals(hashProvider.HashData(Serialize(obj).AsBuffer()).ToArray(),dbObj.Header.Hash)) {
                        dbObj.Object = DeepCopy(obj);
                        // Index values are recomputed from the new copy; keeping the old ones
                        // would make queries match outdated values.
                        dbObj.Indexes.Clear();
                        foreach(var index in indexes) {
                            dbObj.Indexes.Add(index,((T)dbObj.Object).GetIndex(index));
                        }
                        dbObj.SaveObject();
                    }

                }
                else {
                    // The cached copy supplies the index values and is what SaveObject writes; the
                    // write action appends it when the header's FileOffset is -1.
                    var dbObj = new DBObjectContainer(_writeAction,_readAction) { Object = DeepCopy(obj) };
                    foreach(var index in indexes) {
                        dbObj.Indexes.Add(index,((T)dbObj.Object).GetIndex(index));
                    }
                    table.Add(primKey,dbObj);
                    dbObj.SaveObject();
                }
            }
            finally {

                tableLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// These async wrappers run the synchronous methods on the thread pool and take the same
        /// locks.
        /// </summary>
        public Task SaveAsync(T obj) {
            return Task.Run(()=> {
                Save(obj);
            });
        }
        public Task<List<T>> LoadAllAsync() {
            return Task.Run(()=> {
                return LoadAll();
            });
        }
    }

    /// <summary>
    /// Sizes reported by GetInfo.
    /// </summary>
    class TableInfo {
        public long DataSize { get; set; }
        public long EffectiveDataSize { get; set; }
    }


}
