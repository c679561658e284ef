using System;
using System.Collections.Generic;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// An equality comparer built from a function. Every object has the same hash code, so that
    /// set operations such as Distinct compare each pair with the function.
    /// </summary>
    public class LambdaComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> mEquals;

        public LambdaComparer(Func<T, T, bool> equals)
        {
            mEquals = equals;
        }

        public bool Equals(T x, T y)
        {
            return mEquals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return 0;
        }
    }
}
