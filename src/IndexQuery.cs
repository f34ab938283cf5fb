/*
 * Builds filters over a table's cached index values and runs them lazily. Each Key, GreaterThan or
 * LessThan call adds a predicate and marks the result stale. Count, ToIdList and ToList call
 * execute, which scans the table map under the shared read lock, keeps entries that pass every
 * predicate, orders them with an IndexComparer for the index and caches their keys. ToList then
 * loads each key through the table and gets deep copies. The two-key variant compares both index
 * positions with the same operator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using DraleRel.utils;

namespace DraleRel {
    /// <summary>
    /// Keeps its own table and index name because the base class fields are private.
    /// </summary>
    class TwoKeyIndexQuery<T,I1,I2>:IndexQuery<T,I1> where T:DBEntity {
        TypedDbTable<T> _table;
        string index;
        public TwoKeyIndexQuery(TypedDbTable<T> table,string indexName,ReaderWriterLockSlim tableLock):base(table,indexName,tableLock) {
            _table = table;
            index = indexName;
        }
        public TwoKeyIndexQuery<T,I1,I2> Key(I1 val1,I2 val2) {
            var vl1 = new object[] { MiscUtils.ToPrimitiveType(val1) ,MiscUtils.ToPrimitiveType(val2) };
            addToQuery((v)=>v.Value.Compare(index,vl1,CompareResult.Equal));
            return this;
        }
        public TwoKeyIndexQuery<T,I1,I2> GreaterThan(I1 val1,I2 val2,bool orEqual = false) {
            var v1 = new object[] { MiscUtils.ToPrimitiveType(val1),MiscUtils.ToPrimitiveType(val2) };
            var op = orEqual ? (CompareResult.Greater|CompareResult.Equal) : CompareResult.Greater;
            // Each position is tested separately: GreaterThan(5,3) accepts stored (6,4) but
            // rejects (6,3), whose second position compares as 0.
            addToQuery(v => v.Value.Compare(index,v1,op));
            return this;
        }
        public TwoKeyIndexQuery<T,I1,I2> LessThan(I1 val1,I2 val2,bool orEqual = false) {
            var v1 = new object[] { MiscUtils.ToPrimitiveType(val1),MiscUtils.ToPrimitiveType(val2) };
            var op = orEqual ? (CompareResult.Less|CompareResult.Equal) : CompareResult.Less;
            addToQuery(v => v.Value.Compare(index,v1,op));
            return this;
        }
    }
    class IndexQuery<T,I1> where T:DBEntity {
        TypedDbTable<T> _table;
        string index;
        List<object> matchingKeys;
        bool updateQuery = true;
        /// <summary>
        /// -1 means no limit.
        /// </summary>
        public int take = -1;
        IndexComparer comparer;
        /// <summary>
        /// Starts with a filter that rejects containers whose header is flagged Deleted.
        /// </summary>
        List<Func<KeyValuePair<object,DBObjectContainer>,bool>> queryList = new List<Func<KeyValuePair<object,DBObjectContainer>,bool>>() { t=> !t.Value.Header.Deleted };
        ReaderWriterLockSlim tableLock;
        public void addToQuery(Func<KeyValuePair<object,DBObjectContainer>,bool> expr) {
            queryList.Add(expr);
            updateQuery = true;
        }
        public void execute() {
            // Cached keys are reused until a new predicate is added. If a predicate throws during
            // the scan, the flag stays set and the next call runs the scan again.
            if(!updateQuery)
                return;
            tableLock.EnterReadLock();
            try {
                var resList = new List<KeyValuePair<object,DBObjectContainer>>();
                foreach(var kv in _table.table) {
                    bool passed = true;
                    foreach(var query in queryList) {
                        if(!query.Invoke(kv)) {
                            passed = false;
                            break;
                        }
                    }
                    if(passed) {
                        resList.Add(kv);
                    }
                }
                // Sorting happens before Take, so the limit keeps the first entries in comparer
                // order.
                if(take>-1) {
                    matchingKeys = resList.OrderBy(v => v,comparer).Take(take).Select(v => v.Key).ToList();
                }
                else {
                    matchingKeys = resList.OrderBy(v => v,comparer).Select(v => v.Key).ToList();
                }
            }
            finally {

                tableLock.ExitReadLock();
            }
            updateQuery = false;
        }
        public IndexQuery(TypedDbTable<T> table,string indexName,ReaderWriterLockSlim tableLock) {
            _table = table;
            index = indexName;
            comparer = new IndexComparer(indexName);
            this.tableLock = tableLock;
        }
        public IndexQuery<T,I1> Key(I1 val) {
            // The value goes through ToPrimitiveType, and its runtime type then selects a comparer
            // in DBObjectContainer; a type without one compares as equal.
            var vl1 = new object[] { MiscUtils.ToPrimitiveType(val) };
            addToQuery(v => v.Value.Compare(index,vl1,CompareResult.Equal));
            return this;
        }
        public int Count() {
            execute();
            return matchingKeys.Count;
        }
        public Task<int> CountAsync() {
            return Task.Run(() => {
                return Count();
            });
        }
        public List<K> ToIdList<K>() {
            execute();
            // Each key is unboxed to K, so K must be the stored key's exact type or the cast
            // throws InvalidCastException.
            return matchingKeys.Select(v => (K)v).ToList();
        }
        /// <summary>
        /// After an execute the cached keys are trimmed at once; otherwise the limit applies in the
        /// next execute.
        /// </summary>
        public IndexQuery<T,I1> Take(int count) {
            take = count;
            if(!updateQuery) {
                matchingKeys = matchingKeys.Take(take).ToList();
            }
            else {
                updateQuery = true;
            }
            return this;
        }
        public IndexQuery<T,I1> GreaterThan(I1 val,bool orEqual = false) {
            var v1 = new object[] { MiscUtils.ToPrimitiveType(val) };
            var op = orEqual?(CompareResult.Greater|CompareResult.Equal):CompareResult.Greater;
            addToQuery(v => v.Value.Compare(index,v1,op));
            return this;
        }
        public IndexQuery<T,I1> LessThan(I1 val,bool orEqual = false) {
            var v1 = new object[] { MiscUtils.ToPrimitiveType(val) };
            var op = orEqual?(CompareResult.Less|CompareResult.Equal):CompareResult.Less;
            addToQuery(v => v.Value.Compare(index,v1,op));
            return this;
        }
        public List<T> ToList() {
            execute();
            // Each key is loaded separately and takes the read lock again. A key deleted since
            // execute yields default(T).
            return matchingKeys.Select(v => _table.LoadByKey(v)).ToList();
        }
        public Task<List<T>> ToListAsync() {
            return Task.Run(()=> {
                return ToList();
            });
        }
    }
}
