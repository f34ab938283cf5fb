/*
 * Wraps one stored record: its header, the cached index values that queries test, and the object
 * itself, which is read and written through delegates the owning table supplies. The object is
 * loaded on first access. The Compare methods match the cached index values against query values
 * position by position.
 */
namespace DraleRel {
    using System.Collections.Generic;
    using System;

    class DBObjectContainer {
        public DBObjectHeader Header { get; set; } = new DBObjectHeader();
        /// <summary>
        /// Maps each index name to its values, one per index position. Compare looks up the named
        /// entry, so an unknown name throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, object[]> Indexes { get; } = new Dictionary<string, object[]>();
        private Action<DBObjectContainer> _writeAction;
        private Func<DBObjectContainer, object> _readAction;
        private object obj;
        /// <summary>
        /// Comparers keyed by the runtime type of the query value. A type missing from this map
        /// makes Compare report 0 for that position, which counts as equal.
        /// </summary>
        private static Dictionary<Type, Func<object, object, int>> comparers = new Dictionary<Type, Func<object, object, int>>(){
            {typeof(bool),(o1,o2)=>Comparer<bool>.Default.Compare((bool)o1,(bool)o2)},
            {typeof(char),(o1,o2)=>Comparer<char>.Default.Compare((char)o1,(char)o2)},
            {typeof(uint),(o1,o2)=>Comparer<uint>.Default.Compare((uint)o1,(uint)o2)},
            {typeof(double),(o1,o2)=>Comparer<double>.Default.Compare((double)o1,(double)o2)},
            {typeof(float),(o1,o2)=>Comparer<float>.Default.Compare((float)o1,(float)o2)},
            {typeof(int),(o1,o2)=>Comparer<int>.Default.Compare((int)o1,(int)o2)},
            {typeof(long),(o1,o2)=>Comparer<long>.Default.Compare((long)o1,(long)o2)},
            {typeof(short),(o1,o2)=>Comparer<short>.Default.Compare((short)o1,(short)o2)},
            {typeof(ulong),(o1,o2)=>Comparer<ulong>.Default.Compare((ulong)o1,(ulong)o2)},
            {typeof(string),(o1,o2)=>Comparer<string>.Default.Compare((string)o1,(string)o2)},
        };
        public DBObjectContainer(Action<DBObjectContainer> writeAction,Func<DBObjectContainer,object> readAction) {
            _writeAction = writeAction;
            _readAction = readAction;
        }
        public object Object {
            get {
                // A null cached object triggers a read from the file, so setting Object to null
                // frees memory without losing the record.
                if(this.obj==null) {
                    this.LoadObject();
                }
                return obj;
            }
            set {
                obj = value;
            }
        }

        public void LoadObject() {
            obj = _readAction.Invoke(this);
        }
        public void SaveObject() {
            _writeAction.Invoke(this);
        }

        public int[] Compare(string indexName,object[] obj1Index) {
            var res = new int[obj1Index.Length];
            for(int i = 0;i<obj1Index.Length;i++) {
                var compRes = 0;
                var type = obj1Index[i].GetType();
                if(comparers.ContainsKey(type)) {
                    // The stored index value is passed first, so a positive result means the
                    // stored value is greater than the query value.
                    compRes = comparers[type].Invoke(Indexes[indexName][i],obj1Index[i]);
                    
                }
                res[i] = compRes;
            }
            return res;
        }
        /// <summary>
        /// Passes only if op, read as a bit set, allows every position's result. For stored (5,3)
        /// and query (4,3) with Greater, the results are [1,0]; the 0 needs Equal, so the match
        /// fails.
        /// </summary>
        public bool Compare(string indexName,object[] obj1Index,CompareResult op) {
            var res = Compare(indexName,obj1Index);
            var passed = true;
   
            for(int i = 0;i < res.Length;i++) {
                if(passed) {
                    var val = res[i];
                    if(val==0&&((op&CompareResult.Equal)==0)) {
                        passed = false;
                    }
                    if(val>0&&((op&CompareResult.Greater)==0)) {
                        passed = false;
                    }
                    if(val<0&&((op&CompareResult.Less)==0)) {
                        passed = false;
                    }
                }
            }
            return passed;
        }
    }
}
