/*
 * TypeMap lists index names; DBEntity returns the values for a named index and its primary key.
 */
using System;
using System.Collections.Generic;
namespace DraleRel
{

    internal interface TypeMap
    {
        List<string> Indexes
        {
            get;
        }
    }
    internal interface DBEntity
    {
        object[] GetIndex(String name);
        object GetPrimaryKey();
    }
}
