/*
 * Holds a list of SendToSmscSet entries guarded by one shared lock, where the entry at index 0 is
 * the current one that LockedTarget reads and parameterless removal takes. Callers append entries,
 * take them from the front, or prune later entries by destination, while two MpushReceivedSet
 * properties carry received data alongside. MoveFrom and MoveTo shift the front entry between two
 * instances through each side's own locked methods, so the two locks are never held together.
 */
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalraTor
{
    public abstract class AbstractFmsTarget
    {
        /// <summary>
        /// Returns the live list without locking, so callers that enumerate it while other threads
        /// add or remove should hold locker themselves.
        /// </summary>
        public IList<SendToSmscSet> Targets { get { return targets; } }
        public MpushReceivedSet BypassReceivedData { get; set; }
        public MpushReceivedSet MpushReceivedData { get; set; }

        private List<SendToSmscSet> targets = new List<SendToSmscSet>();
        /// <summary>
        /// Public so outside code can group several calls under one lock; every method here that
        /// touches the list locks on it.
        /// </summary>
        public readonly object locker = new object();

        protected AbstractFmsTarget()
        {
        }

        public int AddTarget(SendToSmscSet sc)
        {
            int rc = 0;
            lock (locker)
            {
                targets.Add(sc);
                // The count includes the new entry, e.g. 1 after adding to an empty list.
                rc = targets.Count;
            }
            return rc;
        }

        public SendToSmscSet RemoveTarget(SendToSmscSet sc)
        {
            lock (locker)
            {
                // A null argument leaves the list untouched and is returned as is.
                if (sc != null)
                    targets.Remove(sc);
            }
            return sc;
        }

        /// <summary>
        /// Removes and returns the first entry, or null when the list is empty.
        /// </summary>
        public SendToSmscSet RemoveTarget()
        {
            SendToSmscSet sc = null;
            lock (locker)
            {
                if (targets.Count > 0)
                {
                    sc = targets[0];
                    targets.Remove(sc);
                }
            }
            return sc;
        }

        public int RemoveAllTargetsButFirst(string destAddr)
        {
            int count = 0;
            SendToSmscSet sc = null;
            lock (locker)
            {
                if (targets.Count > 1)
                {
                    // Stops before index 0 so the first entry is kept; walking backwards keeps the
                    // lower indexes valid after each removal.
                    for (int i = targets.Count - 1; i > 0; i--)
                    {
                        sc = targets[i];
                        // A null or empty destAddr removes every entry after the first, e.g. three
                        // entries give a count of 2 and leave one.
                        if (!string.IsNullOrEmpty(destAddr))
                        {
                            if (sc.DestAddress == destAddr)
                            {
                                count++;
                                targets.Remove(sc);
                            }
                        }
                        else
                        {
                            targets.Remove(sc);
                            count++;
                        }
                    }
                }
                if (targets.Count > 0) sc = targets[0];
            }
            return count;
        }

        public int RemoveAllTargetsButFirst(string destAddr, string acc, string smscid)
        {
            int count = 0;
            SendToSmscSet sc = null;
            lock (locker)
            {
                if (targets.Count > 1)
                {
                    for (int i = targets.Count - 1; i > 0; i--)
                    {
                        sc = targets[i];
                        // All three fields must match, compared with ordinal string equality.
                        if (sc.DestAddress == destAddr && sc.SMAccount == acc && sc.SmscId == smscid)
                        {
                            count++;
                            targets.Remove(sc);
                        }
                    }
                }
                if (targets.Count > 0) sc = targets[0];
            }
            return count;
        }

        public SendToSmscSet MoveFrom(AbstractFmsTarget src)
        {
            // The entry leaves src under src's lock and enters this list under this lock, so
            // another thread may briefly see it in neither list.
            SendToSmscSet s = src.RemoveTarget();
            AddTarget(s);
            return s;
        }

        public SendToSmscSet MoveTo(AbstractFmsTarget dst)
        {
            SendToSmscSet s = RemoveTarget();
            dst.AddTarget(s);
            return s;
        }

        public int TargetCount
        {
            get
            {
                int count = 0;
                lock (locker)
                {
                    count = targets.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// Reads the front entry under the lock and gives null when the list is empty.
        /// </summary>
        public SendToSmscSet LockedTarget
        {
            get
            {
                lock (locker)
                {
                    if (targets.Count > 0)
                        return targets[0];
                    else
                        return null;
                }
            }
        }

        public void ClearTargets()
        {
            lock (locker)
            {
                targets.Clear();
            }
        }

        /// <summary>
        /// Scans under the lock and stops at the first entry whose DestAddress equals dstAddr.
        /// </summary>
        public bool TargetContains(string dstAddr)
        {
            bool contains = false;
            lock (locker)
            {
                foreach (SendToSmscSet s in targets)
                {
                    if (s.DestAddress == dstAddr)
                    {
                        contains = true;
                        break;
                    }
                }
            }
            return contains;
        }
    }
}
