using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ThreadSafeDict
{
    /// <summary>
    /// Interface for a class which implements a thread-safe dictionary, but is also concurrent
    /// this dictionary is safe to both read from many threads at once, and write many different
    /// and this is guaranteed to be safe. Do not use a lock on this structure.
    /// </summary>
    public interface IThreadSafeDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        /// Implementations must make this safe under concurrent callers, since callers are told not
        /// to lock.
        /// </summary>
        void MergeSafe(TKey key, TValue newValue);
        void RemoveSafe(TKey key);
    }

}
