/*
 * Exposes one shared in-memory table of URL rows through a lazily created instance, re-raising the
 * table's add and restore events as its own events. Persistence uses the XML strategy. RestoreUrls
 * reads the saved table and copies its rows into the live one, so the handlers wired in the
 * constructor stay attached.
 */
using System;
using System.Linq;

namespace CalraTor
{
    [Serializable]
    public class DbTableFacade
    {   
        public event EventHandler UrlAdded;
        public event EventHandler UrlRestored;

        private static volatile DbTableFacade instance;          
        private DbTableLorsatia bipRespUrl;
        private AbstractDbTablePersistMode persistMode;

        public static DbTableFacade Instance
        {
            get 
            {
                // Created on first access, with no lock around the check.
                if (instance == null)
                    instance = new DbTableFacade();
                return instance;
            }
        }

        private DbTableFacade()
        { 
            // Keys come from the process-wide XmlKeyControl counter, which every table built with
            // it shares.
            bipRespUrl = new DbTableLorsatia(XmlKeyControl.Instance);
            bipRespUrl.RowsRestoredEvent += new EventHandler(this.HandleUrlRowsRestored);
            bipRespUrl.RowAddedEvent += new EventHandler(this.HandleUrlAdded);
            persistMode = new XmlPersistMode();
        }

        private void HandleUrlRowsRestored(object sender, EventArgs e)
        {
            if (UrlRestored != null)
                UrlRestored(sender, e);
        }

        private void HandleUrlAdded(object sender, EventArgs e)
        {
            if (UrlAdded != null)
                UrlAdded(sender, e);
        }


        public virtual object[] AllUrls { get { return bipRespUrl.Rows.ToArray(); } }
        public virtual object GetBipRspUrl(int? key) { return bipRespUrl.GetByKey(key); }
        public virtual int? AddUrl(object url) { return bipRespUrl.AddRow(url); }

        /// <summary>
        /// Saves whichever table is passed, not necessarily the facade's own; the file name follows
        /// that table's type.
        /// </summary>
        public virtual void SaveEngines(DbTableLorsatia urls) { persistMode.Save(urls); }
        /// <summary>
        /// Rows are copied into the existing table rather than replacing the field, which keeps the
        /// event subscriptions made in the constructor.
        /// </summary>
        public virtual void RestoreUrls() { var restoreTable = persistMode.Restore(bipRespUrl); bipRespUrl.Restore(restoreTable); }
    }
}
