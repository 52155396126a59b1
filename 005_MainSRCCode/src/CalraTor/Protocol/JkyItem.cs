using System.Text;

namespace CalraTor
{
    /// <summary>
    /// Field descriptor of a payload: its name and its byte length (fixed, or between MinLength and MaxLength; 0 = free).
    /// Base of cstring; AbstractFlexString lists its fields as JkyItems.
    /// </summary>
    public class JkyItem
    {
        public string Name;
        public int MinLength;
        public int MaxLength;

        /// <summary>
        /// MinLength equal to MaxLength marks a fixed-length field; 0 and 0 marks a free-length
        /// field.
        /// </summary>
        public JkyItem(int len) : this(len, len, false) { }
        public JkyItem(int len, string name) : this(len, len, false) { Name = name; }
        public JkyItem(int minP, int maxP) : this(minP, maxP, false) { }
        public JkyItem(int minP, int maxP, string name) : this(minP, maxP, false) { Name = name; }
        /// <summary>
        /// Every other constructor ends here with padding off; a subclass that overrides
        /// ZeroPadding decides for itself what the flag really returns.
        /// </summary>
        public JkyItem(int minP, int maxP, bool zpad)
        {
            MinLength = minP;
            MaxLength = maxP;
            ZeroPadding = zpad;
        }

        /// <summary>true: the value ends with a zero byte.</summary>
        public virtual bool ZeroPadding { get; set; }

        public Encoding ZhtEncoding { get; set; }
    }

    /// <summary>
    /// A cstring whose zero padding is set per field (none by default).
    /// </summary>
    public class xstring : cstring
    {
        /// <summary>
        /// Same length rules as cstring, but without cstring's trailing zero byte unless
        /// ZeroPadding is set.
        /// </summary>
        public xstring(string value, int minP, int maxP) : base(minP, maxP, false) { this.CoreValue = value; }
        public xstring(string value) : base(0, 0, false) { this.CoreValue = value; }
        public xstring(int minP, int maxP) : base(minP, maxP, false) { }

        /// <summary>
        /// Both accessors are overridden, so the flag starts false and can still be changed after
        /// construction.
        /// </summary>
        public override bool ZeroPadding { get { return zeroPadding; } set { zeroPadding = value; } }
        private bool zeroPadding = false;
    }
}
