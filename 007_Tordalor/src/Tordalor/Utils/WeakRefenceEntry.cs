/*
 * Remembers an object without keeping it alive, together with a name and the local time the entry
 * was created. WeakReference.Target becomes null once the object is collected.
 */
using System;

namespace Tordalor.Utils
{
    public class WeakRefenceEntry
    {
        public WeakReference WeakReference { get; private set; }
        public string Name { get; private set; }
        public DateTime CreateTime { get; private set; }

        public WeakRefenceEntry(Object obj, string name)
        {
            this.WeakReference = new WeakReference(obj);
            this.Name = name;
            this.CreateTime = DateTime.Now;
        }
    }
}
