using System;
using System.Collections.Generic;

namespace ExecNXCopy
{
    /// <summary>The backup versions of one task (FileCopyJob.searchHistory, searchAllHistory).</summary>
    public class SchxRecord
    {
        public SchxRecord(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Set only by the constructor; the setter is private.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// The constructor leaves this null; callers must assign a list before adding versions.
        /// </summary>
        public List<BackupJobInfo> RecordList { get; set; }
    }

    /// <summary>One backup version: the current one (SeqId 0) or a history folder hist_N (SeqId N+1).</summary>
    public class BackupJobInfo
    {
        public BackupJobInfo(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
        public DateTime CreateAt { get; set; }
        public string DestPath { get; set; }
        public int SeqId { get; set; }
    }
}
