/*
 * Keeps a shared, lock-guarded list of deleted job records, each holding an id, an optional run
 * time and the moment it was recorded. Adding a record first drops every entry recorded on a
 * calendar day other than today, so the list only holds today's deletions. Clearing removes every
 * entry with a given id. Both methods log the outcome and return false rather than throw when
 * something fails.
 */
using System;
using System.Collections.Generic;
using CalraTor;

namespace Arc2015
{
    public class ArcJobRecord
    {
        /// <summary>
        /// Only the starting capacity of the list; nothing here limits how many records it holds.
        /// </summary>
        static readonly int RecordRoom = 400;
        static List<RecordItem> deletedList = new List<RecordItem>(RecordRoom);
        public static List<RecordItem> DeletedList
        {
            get { return deletedList; }
            private set { deletedList = value; }
        }
        /// <summary>
        /// Guards both the purge-then-add step and the remove-by-id step so that calls from
        /// different threads don't interleave.
        /// </summary>
        static object LockerRecord = new object();

        public class RecordItem
        {
            public Guid Id { get; set; }
            public DateTime? RunAt { get; set; }
            public DateTime RecordAt { get; set; }
        }

        public static bool AddDeletedRecord(Guid id, DateTime? runAt)
        {
            bool result = false;
            try
            {
                lock (LockerRecord)
                {
                    // Purge is by date of RecordAt: an entry recorded at 23:59 yesterday is
                    // dropped on the first add after midnight, while one from earlier today stays.
                    if (DeletedList.Count > 0)
                        DeletedList.RemoveAll(o => o.RecordAt.Date != DateTime.Now.Date);
                    DeletedList.Add(new RecordItem { Id = id, RunAt = runAt, RecordAt = DateTime.Now });
                }
                result = true;
                Utility.Log.AddInfo("AddDeletedRecord success! Id:{0}, RunAt:{1}",id, runAt);
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "AddDeletedRecord Exception, Id:{0},RunAt:{1}", id, runAt);
            }
            return result;
        }
        public static bool ClearDeletedRecord(Guid prntId)
        {
            bool result = false;
            try
            {
                lock (LockerRecord)
                {
                    // Removes all matching entries, including duplicates; an unknown id leaves the
                    // list unchanged and still returns true.
                    DeletedList.RemoveAll(o => o.Id == prntId);
                }
                result = true;
                Utility.Log.AddInfo("ClearDeletedRecord success! Id:{0}", prntId);
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "ClearDeletedRecord Exception, ParentId:{0}", prntId);
            }
            return result;
        }
    }
}
