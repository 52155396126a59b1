namespace PridaTix.Models
{
    /// <summary>
    /// 磁碟存取權限帳號密碼簡要資訊
    /// </summary>
    public class BackupAccessInfo
    {
        /// <summary>
        /// 本機存取帳號
        /// </summary>
        public string LocalAccount { get; set; }

        /// <summary>
        /// 本機存取密碼
        /// </summary>
        public string LocalPassword { get; set; }

        /// <summary>
        /// 目的存取帳號
        /// </summary>
        public string DestAccount { get; set; }

        /// <summary>
        /// 目的存取密碼
        /// </summary>
        public string DestPassword { get; set; }

        public BackupAccessInfo()
        {
        }
    }
}
