using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ThreadSafeDict
{
    /// <summary>
    /// A dictionary that guards every call with its own lock, so callers never lock it. Keys,
    /// Values and enumeration hand out snapshots, safe to walk while other threads change it.
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue> : IThreadSafeDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _dict;
        private readonly object _sync = new object();

        public ThreadSafeDictionary()
        {
            _dict = new Dictionary<TKey, TValue>();
        }

        public ThreadSafeDictionary(IEqualityComparer<TKey> comparer)
        {
            _dict = new Dictionary<TKey, TValue>(comparer);
        }

        public void MergeSafe(TKey key, TValue newValue)
        {
            lock (_sync) _dict[key] = newValue;
        }

        public void RemoveSafe(TKey key)
        {
            lock (_sync) _dict.Remove(key);
        }

        public TValue this[TKey key]
        {
            get { lock (_sync) return _dict[key]; }
            set { lock (_sync) _dict[key] = value; }
        }

        public ICollection<TKey> Keys
        {
            get { lock (_sync) return _dict.Keys.ToList(); }
        }

        public ICollection<TValue> Values
        {
            get { lock (_sync) return _dict.Values.ToList(); }
        }

        public int Count
        {
            get { lock (_sync) return _dict.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(TKey key, TValue value)
        {
            lock (_sync) _dict.Add(key, value);
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public bool ContainsKey(TKey key)
        {
            lock (_sync) return _dict.ContainsKey(key);
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            lock (_sync) return ((ICollection<KeyValuePair<TKey, TValue>>)_dict).Contains(item);
        }

        public bool Remove(TKey key)
        {
            lock (_sync) return _dict.Remove(key);
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (_sync) return ((ICollection<KeyValuePair<TKey, TValue>>)_dict).Remove(item);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_sync) return _dict.TryGetValue(key, out value);
        }

        public void Clear()
        {
            lock (_sync) _dict.Clear();
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock (_sync) ((ICollection<KeyValuePair<TKey, TValue>>)_dict).CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            lock (_sync) return _dict.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
