/*
 * Orders key/container pairs by one named index. Compare gets per-part results of the first
 * container against the second's index value. It returns 0 if every part ties or the result array
 * is empty, and 1 or -1 if all nonzero parts share that sign. Otherwise it returns the first
 * part's result.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraleRel
{
    internal class IndexComparer : IComparer<KeyValuePair<object, DBObjectContainer>>
    {
        string index;
        public IndexComparer(string indexName)
        {
            index = indexName;
        }
        public int Compare(KeyValuePair<object, DBObjectContainer> x, KeyValuePair<object, DBObjectContainer> y)
        {
            // == on object compares references, so two equal keys boxed separately do not match
            // here.
            if (x.Key == y.Key)
                return 0;
            var compare = x.Value.Compare(index, y.Value.Indexes[index]);
            var zerocount = compare.Where(v => v == 0).Count();
            //all equal
            if (zerocount == compare.Length)
                return 0;
            var greatercount = compare.Where(v => v > 0).Count();
            //all greater
            if (zerocount + greatercount == compare.Length)
                return 1;
            var lesscount = compare.Where(v => v < 0).Count();
            //all less
            if (zerocount + lesscount == compare.Length)
                return -1;
            //mixed
            return compare[0];
        }
    }
}
