/*
 * Holds rows in memory under nullable int keys, drawing a new key from a shared counter for each
 * added row. Adding raises RowAddedEvent with the added object; Restore replaces all rows with
 * those of another table.
 */
using System;
using System.Collections.Generic;

namespace CalraTor
{
    [Serializable]
    public class DbTableLorsatia
    {
        /// <summary>
        /// Putting NonSerialized on the event's backing field keeps subscribers out of binary
        /// serialization.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler RowAddedEvent;
        [field: NonSerialized]
        public event EventHandler RowsRestoredEvent;
        public class RowAddEventArgs : EventArgs
        {
            public object objectAdded;
        }
        private XmlKeyControl xmlKey;
        private IDictionary<int?, object> rows;

        internal DbTableLorsatia(XmlKeyControl key)
        {
            xmlKey = key;
            rows = new Dictionary<int?, object>();			
        }

        internal virtual object GetByKey(int? key)
        {
            if (rows != null && rows.Count > 0)
            {
                // An empty table or an absent key yields null rather than an exception.
                return rows.ContainsKey(key) ? rows[key] : null;				
            }
            return null;
        }

        internal virtual ICollection<object> Rows { get { return rows.Values; } }

        internal virtual int? AddRow(object value)
        {
            // Each call consumes one counter value, e.g. the first add in the process gets key 1,
            // the next gets 2, across all tables sharing the counter.
            int? key = xmlKey.NextKey; 
            rows.Add(key, value);
            RowAddEventArgs args = new RowAddEventArgs();
            args.objectAdded = value;
            if (RowAddedEvent != null)
            {
                // Handlers receive this table as sender and a RowAddEventArgs whose objectAdded is
                // the stored value.
                RowAddedEvent(this, args);                
            }
			return key;
		}

        internal virtual void Restore(DbTableLorsatia table)
        {
            // Clearing first drops rows absent from the source; keys are copied as they are,
            // without drawing new ones from the counter.
            rows.Clear();
            foreach (KeyValuePair<int?, object> pair in table.rows)
            {
                rows.Add(pair.Key, pair.Value);
            }
        }
    }
}
