/*
 * Gives entity types a fluent mapping in which each call returns the same map for chaining.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DraleRel
{
    class TypeMap<T> : TypeMap
    {

        public List<string> Indexes { get; } = new List<string>();
        public TypeMap<T> Automap<K>(Expression<Func<T, K>> keyBuilder)
        {
            return this;
        }

        /// <summary>
        /// Records only the index name in Indexes; the key expressions are accepted but not stored.
        /// </summary>
        public TypeMap<T> WithIndex<I1>(string name, Expression<Func<T, I1>> keyBuilder1)
        {
            this.Indexes.Add(name);
            return this;
        }

        public TypeMap<T> WithIndex<I1, I2>(string name, Expression<Func<T, I1>> keyBuilder1, Expression<Func<T, I2>> keyBuilder2)
        {
            this.Indexes.Add(name);
            return this;
        }

    }
}
