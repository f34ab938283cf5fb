using System;

namespace DraleRel
{
    [Flags]
    internal enum CompareResult
    {
        Equal = 1,
        Greater = 2,
        Less = 4
    }
}
