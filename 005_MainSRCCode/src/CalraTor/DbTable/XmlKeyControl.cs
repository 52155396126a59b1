/*
 * Supplies one process-wide counter for row keys, created lazily with double-checked locking under
 * a static lock.
 */
using System;
using System.Threading;

namespace CalraTor
{
    [Serializable]
    internal class XmlKeyControl
    {   
        private static volatile XmlKeyControl instance;            
        private static readonly object locker = new object();
        private int keyCount;

        public static XmlKeyControl Instance
        {
            get 
            {
                if (instance == null)
                    lock (locker)
                        if (instance == null)
                            instance = new XmlKeyControl();
                return instance;
            }
        }

        private XmlKeyControl() {}

        /// <summary>
        /// Interlocked.Increment gives concurrent callers distinct values; the first call returns
        /// 1, then 2, and so on.
        /// </summary>
        public virtual int NextKey { get { return Interlocked.Increment(ref keyCount); } }
    }
}
