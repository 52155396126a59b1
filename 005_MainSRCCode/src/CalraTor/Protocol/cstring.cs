/*
 * Holds a protocol text field both as a string and as the byte array sent on the network, and
 * keeps the two in step within the MinLength and MaxLength limits from JkyItem. Setting CoreValue
 * encodes the text as UTF-8 when that gives one byte per character, and otherwise with
 * EncodingZht. It then truncates the text to fit MaxLength, adds a trailing zero byte when
 * ZeroPadding is on, and pads or cuts the bytes to the required size. Setting Array or calling
 * SaveArray works the other way: it decides how many bytes belong to the field, copies them and
 * decodes them with the same two encodings. Reading Array applies the length rules to the stored
 * bytes again, and reading CoreValue drops trailing zero characters.
 */
namespace CalraTor
{
    using System;
    using System.Diagnostics;
    using System.Text;

    /// <summary>
    /// Summary description for cstring
    /// </summary>
    public class cstring : JkyItem
    {
        /// <summary>
        /// Wire bytes of the field; null until a value is stored or Array is first read.
        /// </summary>
        private byte[] array = null;
        /// <summary>
        /// Decoded text, which may still end in zero characters copied from the bytes.
        /// </summary>
        private string coreValue = null;
        /// <summary>
        /// Used whenever UTF-8 does not give one byte per character; the truncation in saveString
        /// counts two bytes per character for it.
        /// </summary>
        public Encoding EncodingZht = Encoding.GetEncoding("ucs-2");
        /// <summary>
        /// Defaults to true; only the three-argument constructor changes it.
        /// </summary>
        private bool zpad = true;

        /// <summary>
        /// Assigning CoreValue here runs saveString, so the base limits must already be set, which
        /// the base constructor call ensures.
        /// </summary>
        public cstring(string value, int minP, int maxP) : base(minP, maxP) { this.CoreValue = value; }
        public cstring(string value) : base(0) { this.CoreValue = value; }
        public cstring(string value, int len) : base(len) { this.CoreValue = value; }
        public cstring(int len) : base(len) { }
        public cstring(int minP, int maxP) : base(minP, maxP) { }
        public cstring(int minP, int maxP, bool zpad) : base(minP, maxP, zpad) { this.zpad = zpad; }
        /// <summary>
        /// A plain string converts through the single-argument constructor, so it gets base(0).
        /// </summary>
        public static implicit operator cstring(string s) { return new cstring(s); }

        /// <summary>Accessing the  zeroPadding .</summary>
        public override bool ZeroPadding { get { return this.zpad; } }
        /// <summary>
        /// Reads the field directly, so it needs the array to exist, and unlike Array it does not
        /// apply the length rules first.
        /// </summary>
        public int Length { get { return this.array.Length; } }

        /// <summary>String value assigned by array or the other variable.</summary>
        public string CoreValue
        {
            // Trims on every read; the stored coreValue keeps its zeros.
            get { return RetrieveCoreValue(); }
            set { this.saveString(value); }
        }

        /// <summary>Real Content, Array of Bytes showing in the network</summary>
        public byte[] Array
        {
            // Reading may replace the stored array with a resized copy.
            get { return RetrieveArray(); }
            // Parses from offset 0 of the given bytes.
            set { this.SaveArray(value, 0); }
        }

        /// <summary>RetrievingCoreValue
        /// <para>
        /// Get the core value without trailing zero characters.
        /// </para>
        /// </summary>
        /// <returns>
        /// The core value or coreValue.
        /// </returns>
        public string RetrieveCoreValue()
        {
            string rt = string.Empty;
            if (this.coreValue != null)
            {
                // Scans from the end for the last non-zero character; "ab\0\0" returns "ab", and
                // an all-zero string falls through to the empty result.
                for (int i = coreValue.Length - 1; i >= 0; i--) if (coreValue[i] != 0) return coreValue.Substring(0, i + 1);
            }
            return rt;
        }

        /// <summary>RetrieveArray, getter
        /// <para>
        /// Retrieve the core array, to be sent into network.
        /// </para>
        /// </summary>
        /// <returns>
        /// byte[] Array
        /// </returns>
        public byte[] RetrieveArray()
        {
            if (this.array == null)
            {
                // No array yet: allocate a default of MaxLength for fixed fields, MinLength when
                // positive, otherwise one zero byte when padding is on or an empty array.
                if (this.MaxLength == 0)
                {
                    if (this.ZeroPadding) this.array = new byte[1];
                    else this.array = new byte[0];
                }
                else
                {
                    if (this.MinLength == this.MaxLength) this.array = new byte[this.MaxLength];
                    else if (this.MinLength > 0) this.array = new byte[this.MinLength];
                    else
                    {
                        if (this.ZeroPadding) this.array = new byte[1];
                        else this.array = new byte[0];
                    }
                }
            }
            else
            {
                // Fixed-length fields are always cut or zero-filled to MaxLength.
                if (this.MinLength == this.MaxLength) this.expandArrayToSize(this.MaxLength);
                else
                {
                    //deal with the trailing zero that expand its size greater than 0
                    int z = this.array.Length - 1;
                    int y = z;
                    // Finds y, the index of the last non-zero byte, or -1 when every byte is zero.
                    for (; y > -1; y--)
                    {
                        if (this.array[y] > 0)
                        {
                            break;
                        }
                    }
                    if (y < 0) this.expandArrayToSize(this.MinLength);
                    //array filled with zeros
                    else
                    {
                        z = y;
                        if (this.MinLength > 0 && z + 1 < this.MinLength) this.expandArrayToSize(this.MinLength);
                        else this.expandArrayToSize(this.ZeroPadding ? Math.Min(z + 2, this.MaxLength) : this.MaxLength);
                    }
                }
            }
            return this.array;
        }

        /// <summary>RetrieveArray, setter
        /// <para>
        /// Property Array, setter, this method is coded corresponding to the property.
        /// </para>
        /// </summary>
        /// <param name="value">
        /// If the value is accepted or not might not come to your expectation accordingly.
        /// </param>
        public void SaveArray(byte[] value, int startX)
        {
            if (value == null)
            {

                // A null input writes a warning to the Windows event log before the field is reset
                // to its default size.
                System.Diagnostics.EventLog.WriteEntry("iTe2SMS",
                    TcpHelper.GetCallerName(nameof(SaveArray)) + " input value is null, name: " + this.Name + " ArrayLength: " + (this.array == null ? 0 : this.array.Length), System.Diagnostics.EventLogEntryType.Warning, 4101);

                if (this.MaxLength == 0)
                {
                    this.array = null;
                }
                else if (this.MinLength == this.MaxLength)
                {
                    // A fixed-length field whose current array does not match its length is
                    // rejected with an exception.
                    if (this.array != null && this.array.Length != this.MinLength) throw new Exception("Array length resovles wrong.");
                    // Recurses through the Array setter with a non-null array, so the else branch
                    // below handles it.
                    this.Array = new byte[this.MaxLength];
                }
                else if (this.MinLength > 0)
                {
                    this.Array = new byte[this.MinLength];
                }
                else
                {
                    if (this.ZeroPadding) this.Array = new byte[1];
                    else this.Array = new byte[0];
                }

            }
            else
            {
                // Works out how many bytes from startX belong to this field, then copies and
                // decodes them.
                int x = FindingPossibleLength(value, startX);
                AcceptArray(value, startX, x);
            }
        }


        #region private function

        private void AcceptArray(byte[] value, int startX, int len)
        {
            // A fixed field with too few input bytes gets a zero-extended copy of size startX +
            // MaxLength, so the copy below yields exactly MaxLength bytes.
            if (this.MaxLength == this.MinLength && value.Length - startX < this.MaxLength)
            {
                byte[] ary = new byte[startX + this.MaxLength];
                value.CopyTo(ary, 0);
                value = ary;
            }

            // Clamps len to the bytes left after startX; FindingPossibleLength can return
            // MinLength beyond that.
            if (len > value.Length - startX) len = value.Length - startX;

            var tmp = Encoding.UTF8.GetString(value, startX, len);

            array = new byte[len];
            for (int i = startX; i < startX + len && i < value.Length; i++) array[i - startX] = value[i];

            // IF true, use utf-8 to encode; the lenghs are the same if using ascii.
            // So if the length of tmp are shorter than len, it is ucs-2.
            bool conversionSucceed = tmp.Length == len;

            // Fewer characters than bytes means multi-byte text, so the same bytes are decoded
            // again with EncodingZht.
            if (!conversionSucceed) tmp = EncodingZht.GetString(value, startX, len);
            coreValue = tmp;
        }

        private int FindingPossibleLength(byte[] value, int startX)
        {
            int valueArrayLength = value.Length - startX;
            int maxLength = this.MaxLength;

            // The search window is the remaining input, capped at MaxLength when MaxLength is
            // non-zero.
            if (maxLength == 0) maxLength = valueArrayLength;
            else maxLength = this.MaxLength > valueArrayLength ? valueArrayLength : this.MaxLength; //Avoid out of Array Index Exception of next statement

            int fl = maxLength;  //define the final length with maxLength

            //The length of value given = valueArrayLength, integer variable fl is maxLength right now.
            int searchingPaddingPosition = -1;
            if (ZeroPadding)
            {
                // With padding on, records the first zero byte inside the window as the
                // terminator.
                for (int i = startX; i < maxLength + startX; i++)
                {
                    if (value[i] == 0)
                    {
                        searchingPaddingPosition = i;
                        break;							//Abandon the rest of assignment statement, if zero is found.
                    }
                }
            }

            if (this.MaxLength == 0)
            {
                // Free field: the length runs through the terminator; for bytes 48 69 00 58 from
                // offset 0 that is 3, and with no zero it is the whole window.
                if (searchingPaddingPosition >= startX) fl = searchingPaddingPosition + 1 - startX;
                else fl = maxLength;
            }
            else if (this.MinLength == this.MaxLength)
            {
                // Fixed fields take MaxLength even past the input end; AcceptArray pads for that.
                fl = this.MaxLength;
            }
            else if (this.MinLength > 0)
            {
                // With a positive MinLength the result is the larger of the window and MinLength,
                // ignoring any terminator.
                if (maxLength > this.MinLength) fl = maxLength;
                else fl = this.MinLength;
            }
            else
            {
                if (searchingPaddingPosition >= startX) fl = searchingPaddingPosition + 1 - startX;
                else fl = maxLength;
            }
            return fl;
        }

        private void saveString(string value)
        {
            bool usingAscii = true;
            this.setArrayFromString(value, ref usingAscii);

            if (this.MaxLength == 0)
            {
                AcceptString(value);
            }
            else
            {
                int valueLength = value.Length;
                int x = this.ZeroPadding ? 1 : 0;
                // The limit is MaxLength characters for one-byte text, or (MaxLength - x) / 2
                // characters for two-byte text.
                if (valueLength > (usingAscii ? this.MaxLength : (this.MaxLength - x) / 2))
                {
                    if (usingAscii)
                    {
                        // With MaxLength 10 and padding, an 11-character ASCII value is cut to 9
                        // characters; AcceptString then adds the zero byte, giving 10 bytes.
                        value = value.Substring(0, this.MaxLength - x);
                        setArrayFromString(value, ref usingAscii);
                    }
                    else
                    {
                        // With MaxLength 10 and padding, two-byte text keeps (10 - 1) / 2 = 4
                        // characters, 8 bytes plus one zero.
                        value = value.Substring(0, (this.MaxLength - x) / 2);
                        setArrayFromString(value, ref usingAscii);
                    }

                    AcceptString(value);
                }
                else
                {
                    AcceptString(value);

                    if (this.MinLength == this.MaxLength)
                        this.expandArrayToSize(this.MaxLength);
                    else if (this.MinLength > 0)
                    {
                        // Short arrays grow to MinLength; without padding a variable field is
                        // filled out to MaxLength.
                        if (this.array.Length < this.MinLength) this.expandArrayToSize(this.MinLength);
                        else if (!this.ZeroPadding) this.expandArrayToSize(this.MaxLength);
                    }
                }
            }
        }

        private void expandArrayToSize(int mLength)
        {
            if (this.MaxLength == 0) return;    // a free cstring keeps the bytes it was given
            // Growing zero-fills the tail and shrinking drops trailing bytes; the array must not
            // be null here.
            if (this.array.Length < mLength)
            {
                byte[] tmp2 = new byte[mLength];
                this.array.CopyTo(tmp2, 0);
                this.array = tmp2;
            }
            else if (this.array.Length > mLength)
            {
                byte[] tmp2 = new byte[mLength];
                for (int i = 0; i < mLength; i++) tmp2[i] = this.array[i];
                this.array = tmp2;
            }
        }


        private void AcceptString(string value)
        {
            this.coreValue = value;
            int x = this.ZeroPadding ? 1 : 0;
            int xLen = 0;
            if (this.array != null)
                xLen = this.array.Length;
            // Appends one zero byte when padding is on, after any bytes already set by
            // setArrayFromString.
            byte[] tmp2 = new byte[xLen + x];
            if (this.array != null)
                this.array.CopyTo(tmp2, 0);
            this.array = tmp2;
            // Fixed fields and arrays shorter than MinLength are resized to MinLength.
            if (this.MinLength == this.MaxLength || this.array.Length < this.MinLength) this.expandArrayToSize(this.MinLength);
        }


        private void setArrayFromString(string value, ref bool usingascii)
        {
            if (value == null) return;
            usingascii = true;
            this.array = Encoding.UTF8.GetBytes(value);
            // A UTF-8 byte count that differs from the character count marks non-ASCII text; "abc"
            // stays UTF-8, while "é" gives 2 bytes for 1 character and switches encoding.
            if (this.array.Length != value.Length)
            {
                this.array = this.EncodingZht.GetBytes(value);
                usingascii = false;

            }
            if (this.MinLength == this.MaxLength || this.array.Length < this.MinLength) this.expandArrayToSize(this.MinLength);
        }
        #endregion
        public override string ToString()
        {
            // Returns the trimmed text, without trailing zero characters.
            return this.CoreValue;
        }
    }
}
