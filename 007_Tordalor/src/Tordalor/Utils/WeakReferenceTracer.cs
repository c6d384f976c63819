using System;
using System.Collections.Generic;

using NLog;

namespace Tordalor.Utils
{
    /// <summary>
    /// WeakReferenceTracer class
    /// It's behavior similar to that of Region class in RTC SIP stack
    /// It takes WeakRefrence to provided objects and keeps track. It also tracks/compacts the list from dead weak references.
    /// This way it doesn't extend any provided object life's.
    /// </summary>
    public sealed class WeakReferenceTracer
    {
        private List<WeakRefenceEntry> _weakReferenceList;
        private int entriesAdded;
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        static object _syncRoot = new object();
        static WeakReferenceTracer _instance;
        /// <summary>
        /// Private Constructor
        /// </summary>
        private WeakReferenceTracer()
        {
            _weakReferenceList = new List<WeakRefenceEntry>(100);
        }
        /// <summary>
        /// Add an entry to the list.
        /// </summary>
        /// <param name="obj">Any object (e.g. chatsession, inboundtransport)</param>
        /// <param name="name">Name (or Id) of this object. Usefull name, e.g. user="my user id string"</param>
        public void AddEntry(object obj, string name)
        {
            WeakRefenceEntry entry = new WeakRefenceEntry(obj, name);
            lock (_syncRoot)
            {
                // Compaction runs before the 1st, 11st, 21st... add, because the counter is tested
                // before it is incremented. At most ten entries are added between sweeps, so dead
                // references cannot pile up without bound.
                if (entriesAdded++ % 10 == 0)
                    Compact();
                _weakReferenceList.Add(entry);
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.WeakReferenceList,
                    "WeakReferenceList added entry. Total: {0}", _weakReferenceList.Count);
            }
        }
        /// <summary>
        /// Gets all entries
        /// </summary>
        /// <returns></returns>
        public WeakRefenceEntry[] GetEntries()
        {
            lock (_syncRoot)
            {
                // Compacting first means the snapshot leaves out entries that were already dead.
                // An entry can still die after the copy is taken, so callers must check IsAlive
                // themselves.
                Compact();
                return _weakReferenceList.ToArray();
            }
        }
        /// <summary>
        /// Removes dead weak references from the list
        /// </summary>
        private void Compact()
        {
           bool isExistDeadWeakReference = false;
            // Monitor locks are re-entrant, so AddEntry and GetEntries can call this while already
            // holding _syncRoot.
            lock (_syncRoot)
            {
                //find out if dead entries exist
                foreach (WeakRefenceEntry weakRefenceEntry in _weakReferenceList)
                {
                    // This first pass only checks for dead entries. It avoids building a new list
                    // when every reference is still alive.
                    if (!weakRefenceEntry.WeakReference.IsAlive)
                    {
                        isExistDeadWeakReference = true;
                        break;
                    }
                }

                // not exist dead items - don't compact
                if (!isExistDeadWeakReference)
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.WeakReferenceList,
                        "Compact didn't find any dead entry. Total: {0}", _weakReferenceList.Count);
                    return;
                }


                //exist dead items - compact
                List<WeakRefenceEntry> newList = new List<WeakRefenceEntry>(_weakReferenceList.Count);
                int deletedCount = 0;
                foreach (WeakRefenceEntry weakRefenceEntry in _weakReferenceList)
                {
                    if (weakRefenceEntry.WeakReference.IsAlive)
                        newList.Add(weakRefenceEntry);
                    else
                        deletedCount++;
                }
                // Clear and AddRange keep the same list instance instead of assigning a new one to
                // the field.
                _weakReferenceList.Clear();
                _weakReferenceList.AddRange(newList);

                TordalorEventLogger.Instance.Error(EventLogFailureDesc.WeakReferenceList,
                    "Compact deleted {0} WeakRefenceEntry items. Total: {1}", deletedCount, _weakReferenceList.Count);
            }
        }
        /// <summary>
        /// Instance
        /// </summary>
        public static WeakReferenceTracer Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        // This second check, under the lock, means two threads racing on first
                        // access create only one instance.
                        if (_instance == null)
                            _instance = new WeakReferenceTracer();
                    }
                }

                return _instance;
            }
        }

    } // class WeakReferenceTracer
} //namespace Tordalor.Utils
