/*
 * Maps a subclass's public fields to and from a flat byte image by reflection. The constructor
 * records one item per supported field, in the order GetFields yields, with its width or its
 * length limits. That list is the layout that the Array getter concatenates, the Array setter
 * walks with a running offset, and Length and ToString traverse. Item limits win: ChangeXLength
 * edits them, and each accessor rebuilds a cstring or xstring field whose own limits differ before
 * using it. Plain integers use BitConverter's host order, while the reverse types use the reversed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Web;

namespace CalraTor
{
    /// <summary>
    /// <para>Payload 的子類別如果要用 AbstractPayloadAsObject 的機制做為。</para>
    /// <para>該子類別的 Field 宣告要有值或是可變長度陣列 byte[]，serialize 到 byte[] 時才能反序列化成該 Class 能承載的值。</para>
    /// <para>原則上最多只用到二層，第三層的值沒有被宣告為 null 也要宣告其為 Array.Empty</para>
    /// </summary>
    public abstract class AbstractPayloadAsObject : AbstractPayloadMorphology
    {
        /// <summary>
        /// Null until ZhtEncoding is set; the Array setter decodes String fields with it, so it
        /// must be set before a buffer holding a String field is assigned.
        /// </summary>
        private Encoding enc = null;
        /// <summary>
        /// One entry per serializable field, keyed by field name; its order is the wire order, and
        /// its limits override those held by the field objects.
        /// </summary>
        private List<JkyItem> Items = new List<JkyItem>();

        public AbstractPayloadAsObject() : base()
        {
            // C# runs a subclass's field initializers before this base constructor, so the values
            // read here are those initializers; a field assigned only in the subclass constructor
            // body is still null at this point.
            foreach (FieldInfo thisField in this.GetType().GetFields())
            {
                string fldtype = thisField.FieldType.Name;

                if (fldtype == "Byte[]")
                {
                    byte[] ary = (byte[])thisField.GetValue(this);
                    // A null array is recorded with width 0 and an initialized one with its
                    // length, e.g. new byte[8] records 8.
                    if (ary == null)
                        Items.Add(new JkyItem(0, thisField.Name));
                    else
                        Items.Add(new JkyItem(ary.Length, thisField.Name));
                }
                else if (fldtype == "String")
                    Items.Add(new JkyItem(0, thisField.Name));
                else if (fldtype == "cstring")
                {
                    // cstring and xstring fields must already hold an instance, since their
                    // MinLength and MaxLength are copied into the item.
                    cstring ary = (cstring)thisField.GetValue(this);
                    Items.Add(new JkyItem(ary.MinLength, ary.MaxLength, thisField.Name));
                }
                else if (fldtype == "xstring")
                {
                    xstring ary = (xstring)thisField.GetValue(this);

                    JkyItem item = new JkyItem(ary.MinLength, ary.MaxLength, thisField.Name);
                    item.ZeroPadding = ary.ZeroPadding;
                    Items.Add(item);
                }
                else if (fldtype == "Byte")
                    Items.Add(new JkyItem(1, thisField.Name));
                else if (fldtype == "UInt16" || fldtype == "Int16")
                    Items.Add(new JkyItem(2, thisField.Name));
                else if (fldtype == "shortReverse" || fldtype == "ushortReverse")
                {
                    Items.Add(new JkyItem(2, thisField.Name));
                    // A null reverse field gets a zero-valued instance, so the Array setter can
                    // later fill it in place through its Array property.
                    object value = thisField.GetValue(this);
                    if (value == null)
                    {
                        ushortReverse nu = new ushortReverse();
                        thisField.SetValue(this, nu);
                    }
                }
                else if (fldtype == "int32Reverse" || fldtype == "uint32Reverse")
                {
                    Items.Add(new JkyItem(4, thisField.Name));
                    // Same as above, with a four-byte uint32Reverse.
                    object value = thisField.GetValue(this);
                    if (value == null)
                    {
                        uint32Reverse nu = new uint32Reverse();
                        thisField.SetValue(this, nu);
                    }
                }
                else if (fldtype == "UInt32" || fldtype == "Int32")
                    Items.Add(new JkyItem(4, thisField.Name));
            }
        }

        public override Encoding ZhtEncoding
        {
            get
            {
                return enc;
            }
            set
            {
                // Every item gets the same encoding as the payload itself.
                foreach (JkyItem item in Items)
                    item.ZhtEncoding = value;

                enc = value;
            }
        }

        /// <summary>
        /// Widens or narrows the named cstring or xstring field by delta bytes, in both the field
        /// object and its item, so later Array, Length and ToString calls keep using the new
        /// limits. A field whose item MaxLength is 0 is left unchanged. For example, MinLength 10
        /// and MaxLength 10 with delta 5 become 15 and 15.
        /// </summary>
        public void ChangeXLength(string fldName, int delta)
        {
            foreach (JkyItem item in Items)
            {
                FieldInfo thisField = this.GetType().GetField(item.Name);
                string fldtype = thisField.FieldType.Name;

                if (fldtype == "cstring" && item.Name == fldName)
                {
                    cstring ary = (cstring)thisField.GetValue(this);

                    if (item.MaxLength != 0)
                    {
                        // Remembers MinLength so delta is added to it only once, even if assigning
                        // MaxLength already moved it.
                        int oldMinLength = ary.MinLength;

                        ary.MaxLength += delta; item.MaxLength += delta;
                        if (ary.MinLength == oldMinLength)
                        {
                            ary.MinLength += delta; item.MinLength += delta;
                        }

                        thisField.SetValue(this, ary);
                    }
                }
                else if (fldtype == "xstring" && item.Name == fldName)
                {
                    xstring ary = (xstring)thisField.GetValue(this);

                    if (item.MaxLength != 0)
                    {
                        int oldMinLength = ary.MinLength;

                        ary.MaxLength += delta; item.MaxLength += delta;
                        if (ary.MinLength == oldMinLength)
                        {
                            ary.MinLength += delta; item.MinLength += delta;
                        }

                        thisField.SetValue(this, ary);
                    }
                }
            }
        }
        /// <summary>
        /// Concatenates each item's bytes in Items order; null Byte[], cstring and xstring fields
        /// add nothing, and if every item is skipped the result is null rather than an empty array.
        /// </summary>
        public override byte[] Array
        {
            get
            {
                byte[] value = null;
                int idx = 0;
                foreach (JkyItem item in Items)
                {
                    #region Item
                    FieldInfo thisField = this.GetType().GetField(item.Name);
                    byte[] sourceAry = null;
                    string fldtype = thisField.FieldType.Name;

                    if (fldtype == "Byte[]")
                    {
                        byte[] fieldAry = (byte[])thisField.GetValue(this);
                        if (fieldAry != null)
                        {
                            sourceAry = new byte[fieldAry.Length];
                            fieldAry.CopyTo(sourceAry, 0);
                        }
                        else
                            continue;
                    }
                    else if (fldtype == "String")
                    {
                        string sourceStr = thisField.GetValue(this) as string;
                        // Text where UTF-8 yields one byte per character is sent as UTF-8.
                        // Otherwise the string is re-encoded with ZhtEncoding or, when that is
                        // null, with the ucs-2 encoding. For example, "AB" gives 2 bytes for 2
                        // characters and stays UTF-8, while one CJK character gives 3 bytes for 1
                        // and is re-encoded. A null String field makes GetBytes throw.
                        sourceAry = Encoding.UTF8.GetBytes(sourceStr);
                        #region 如果Data不等於Encoding的GetByteCount ,要判斷是否有中文轉型的支援不然用ucs-2
                        if (sourceAry.Length != sourceStr.Length)
                        {
                            if (ZhtEncoding != null)
                                sourceAry = ZhtEncoding.GetBytes(sourceStr);
                            else
                                sourceAry = Encoding.GetEncoding("ucs-2").GetBytes(sourceStr);
                        }
                        #endregion
                    }
                    else if (fldtype == "cstring")
                    {
                        cstring cstr = (cstring)thisField.GetValue(this);
                        if (cstr == null)
                            continue;

                        // A field whose own limits differ from the item's, for example one
                        // replaced with a differently sized instance, is rebuilt from its
                        // CoreValue with the item's limits and stored back before its bytes are
                        // taken.
                        if (cstr.MinLength != item.MinLength || cstr.MaxLength != item.MaxLength)
                        {
                            cstring nstr = new cstring(cstr.CoreValue, item.MinLength, item.MaxLength);
                            cstr = nstr;
                            thisField.SetValue(this, cstr);
                        }

                        sourceAry = cstr.Array;
                    }
                    else if (fldtype == "xstring")
                    {
                        xstring xstr = (xstring)thisField.GetValue(this);
                        if (xstr == null)
                            continue;

                        // Same rebuild as for cstring, with ZeroPadding also compared and carried
                        // over.
                        if (xstr.MinLength != item.MinLength || xstr.MaxLength != item.MaxLength || xstr.ZeroPadding != item.ZeroPadding)
                        {
                            xstring nstr = new xstring(xstr.CoreValue, item.MinLength, item.MaxLength);
                            nstr.ZeroPadding = item.ZeroPadding;
                            xstr = nstr;
                            thisField.SetValue(this, xstr);
                        }

                        sourceAry = xstr.Array;
                    }
                    else if (fldtype == "Byte")
                        sourceAry = new byte[] { (byte)thisField.GetValue(this) };
                    else if (fldtype == "Int16")
                        sourceAry = BitConverter.GetBytes((short)thisField.GetValue(this));
                    else if (fldtype == "UInt16")
                        sourceAry = BitConverter.GetBytes((UInt16)thisField.GetValue(this));
                    else if (fldtype == "Int32")
                        sourceAry = BitConverter.GetBytes((Int32)thisField.GetValue(this));
                    else if (fldtype == "UInt32")
                        sourceAry = BitConverter.GetBytes((UInt32)thisField.GetValue(this));
                    else if (fldtype == "uint32Reverse" || fldtype == "int32Reverse")
                    {
                        object equ = thisField.GetValue(this);
                        if (equ == null)
                        {
                            // A field cleared after construction is replaced with a zero value, so
                            // it serializes as four zero bytes.
                            uint32Reverse nu = new uint32Reverse();
                            thisField.SetValue(this, nu);
                            equ = nu;
                        }
                        sourceAry = ((uint32Reverse)equ).Array;
                    }
                    else if (fldtype == "ushortReverse" || fldtype == "shortReverse")
                        sourceAry = ((ushortReverse)thisField.GetValue(this)).Array;
                    else
                        continue;

                    // Grows the result by copying the bytes so far plus this item into a new
                    // array; idx is both the current length and the offset of the next item. E.g.
                    // a Byte then a UInt16 give lengths 1 and 3, with the UInt16 at offset 1.
                    byte[] combAry = new byte[idx + sourceAry.Length];
                    if (idx > 0) value.CopyTo(combAry, 0);

                    // 位移名稱集合的索引直, 用組合陣列集合的 Offset+插入值.Len 為位移量
                    sourceAry.CopyTo(combAry, idx);
                    value = combAry;

                    idx += sourceAry.Length;
                    #endregion
                }

                return value;
            }
            set
            {
                // Reads fields in Items order from the running offset idx. Fixed-width fields take
                // their width, and variable ones are bounded per type below. The buffer must hold
                // every fixed width the walk reaches, or the indexing or the BitConverter call
                // throws.
                int length = value.Length, idx = 0;

                foreach (JkyItem item in Items)
                {
                    FieldInfo thisField = this.GetType().GetField(item.Name);
                    string fldtype = thisField.FieldType.Name;
                    if (fldtype == "Byte[]")
                    {
                        byte[] newAry = null;
                        // Width 0 makes this Byte[] take every remaining byte, so no item after it
                        // is read.
                        if (item.MaxLength == 0)
                        {
                            newAry = new byte[length - idx];
                            for (int i = idx; i < length; i++)
                                newAry[i - idx] = value[i];

                            idx = length;
                        }
                        else
                        {
                            // Otherwise takes up to MaxLength bytes, fewer if the buffer ends
                            // first; e.g. MaxLength 8 with 5 bytes left takes 5.
                            int count = length - idx;
                            if (count > item.MaxLength)
                                count = item.MaxLength;

                            newAry = new byte[count];
                            for (int i = 0; i < count; i++)
                                newAry[i] = value[i + idx];

                            idx += count;
                        }
                        thisField.SetValue(this, newAry);
                    }
                    else if (fldtype == "String")
                    {
                        string sourceString = string.Empty;
                        if (item.MaxLength == 0)
                        {
                            // Width 0 decodes the rest of the buffer as text.
                            sourceString = ZhtEncoding.GetString(value, idx, length - idx);
                            thisField.SetValue(this, sourceString);

                            idx = length;
                        }
                        else
                        {
                            int count = length - idx;
                            if (count > item.MaxLength)
                                count = item.MaxLength;

                            sourceString = ZhtEncoding.GetString(value, idx, count);
                            thisField.SetValue(this, sourceString);

                            idx += count;
                        }
                    }
                    else if (fldtype == "cstring")
                    {
                        // Aligns the field with the item's limits before filling it, as the getter
                        // does.
                        cstring cstr = (cstring)thisField.GetValue(this);
                        if (cstr.MinLength != item.MinLength || cstr.MaxLength != item.MaxLength)
                        {
                            cstring nstr = new cstring(cstr.CoreValue, item.MinLength, item.MaxLength);
                            cstr = nstr;
                            thisField.SetValue(this, cstr);
                        }

                        byte[] srcAry = null;
                        // Unbounded form: takes bytes up to and including the first zero, or the
                        // rest if there is none. E.g. 'A','B',0,'C' from offset 0 scans to index
                        // 2, takes 3 bytes and moves idx to 3.
                        if (item.MaxLength == 0)
                        {
                            int _idx = idx;
                            for (; _idx < length; _idx++)
                                if (value[_idx] == 0)
                                    break;

                            if (_idx >= length)
                                srcAry = new byte[length - idx];
                            else
                                srcAry = new byte[_idx + 1 - idx];

                            for (int i = idx; i < idx + srcAry.Length; i++)
                                srcAry[i - idx] = value[i];

                            idx += srcAry.Length;
                        }
                        else
                        {
                            // Bounded form: when the byte at MinLength-1 is zero, the field is
                            // exactly MinLength bytes, so the buffer must reach that position;
                            // e.g. MinLength 4 and 'A','B',0,0 take 4.
                            if (cstr.MinLength > 0 && value[idx + cstr.MinLength - 1] == 0)
                            {
                                srcAry = new byte[cstr.MinLength];
                                for (int i = 0; i < srcAry.Length; i++)
                                    srcAry[i] = value[i + idx];
                                idx += cstr.MinLength;
                            }
                            else
                            {
                                // Otherwise up to MaxLength bytes are copied, and the copy is cut
                                // just after the first zero so idx moves only past the terminator;
                                // e.g. MinLength 4, MaxLength 8 and 'A','B','C','D','E',0 take 6.
                                int count = length - idx;
                                if (count > item.MaxLength)
                                    count = item.MaxLength;

                                srcAry = new byte[count];
                                for (int i = 0; i < count; i++)
                                {
                                    srcAry[i] = value[i + idx];

                                    if (value[i + idx] == 0)
                                    {
                                        // 在這無法判斷是應該保持總長度而補的0或是字串本來就長這樣，所以轉置一下長度就好了
                                        byte[] ary = new byte[i + 1];
                                        for (i = 0; i < ary.Length; ++i)
                                            ary[i] = srcAry[i];
                                        count = ary.Length;
                                        srcAry = ary;

                                        break;
                                    }
                                }

                                idx += count;
                            }
                        }

                        cstr.Array = srcAry;
                    }
                    else if (fldtype == "xstring")
                    {
                        xstring xstr = (xstring)thisField.GetValue(this);
                        if (xstr.MinLength != item.MinLength || xstr.MaxLength != item.MaxLength || xstr.ZeroPadding != item.ZeroPadding)
                        {
                            xstring nstr = new xstring(xstr.CoreValue, item.MinLength, item.MaxLength);
                            nstr.ZeroPadding = item.ZeroPadding;
                            xstr = nstr;
                            thisField.SetValue(this, xstr);
                        }

                        int count;
                        byte[] srcAry = null;
                        // Width 0 takes the rest of the buffer.
                        if (item.MaxLength == 0)
                        {
                            count = length - idx;
                            srcAry = new byte[count];
                            for (int i = idx; i < length; i++)
                                srcAry[i - idx] = value[i];

                            idx = length;
                        }
                        else
                        {
                            count = length - idx;
                            // Variable limits: MinLength bytes when the byte at MinLength-1 is
                            // zero, else MaxLength bytes however many remain, so the buffer must
                            // hold them. E.g. MinLength 4 and MaxLength 20: 'A','B','C',0 takes 4,
                            // while 'A','B','C','D' takes 20.
                            if (item.MinLength!=item.MaxLength)
                            {
                                if (xstr.MinLength > 0 && value[idx + xstr.MinLength - 1] == 0)
                                    count = xstr.MinLength;
                                else
                                    count = xstr.MaxLength;
                            }
                            else
                            {
                                // With MinLength equal to MaxLength both branches give the same
                                // width, e.g. limits of 12 and 12 take 12 bytes.
                                if (count > item.MinLength)
                                    count = item.MaxLength;
                                else
                                    count = item.MinLength;
                            }

                            srcAry = new byte[count];
                            for (int i = 0; i < count; i++)
                                srcAry[i] = value[i + idx];
                            idx += count;
                        }

                        // Fills the instance that the rebuild above keeps aligned with the item.
                        xstr.Array = srcAry;
                    }
                    else if (fldtype == "Byte")
                    {
                        thisField.SetValue(this, value[idx]);
                        idx++;
                    }
                    else if (fldtype == "UInt16")
                    {
                        thisField.SetValue(this, BitConverter.ToUInt16(value, idx));
                        idx += 2;
                    }
                    else if (fldtype == "Int32")
                    {
                        thisField.SetValue(this, BitConverter.ToInt32(value, idx));
                        idx += 4;
                    }
                    else if (fldtype == "UInt32")
                    {
                        thisField.SetValue(this, BitConverter.ToUInt32(value, idx));
                        idx += 4;
                    }
                    else if (fldtype == "Int16")
                    {
                        thisField.SetValue(this, BitConverter.ToInt16(value, idx));
                        idx += 2;
                    }
                    else if (fldtype == "int32Reverse" || fldtype == "uint32Reverse")
                    {
                        // Fills the existing instance in place through its Array setter, which
                        // reverses the four bytes; the constructor set the field when it was null.
                        uint32Reverse dw = (uint32Reverse)thisField.GetValue(this);
                        byte[] ary = new byte[4];
                        ary[0] = value[idx];
                        ary[1] = value[idx + 1];
                        ary[2] = value[idx + 2];
                        ary[3] = value[idx + 3];
                        dw.Array = ary;
                        idx += 4;
                    }
                    else if (fldtype == "ushortReverse" || fldtype == "shortReverse")
                    {
                        ushortReverse dw = (ushortReverse)thisField.GetValue(this);
                        byte[] ary = new byte[2];
                        ary[0] = value[idx];
                        ary[1] = value[idx + 1];
                        dw.Array = ary;
                        idx += 2;
                    }
                    else
                        continue;

                    // Stops once the buffer is used up; fields not reached keep their previous
                    // values.
                    if (idx >= length)
                        break;
                }
            }
        }


        /// <summary>
        /// Builds a multi-line dump with one entry per item, separated by CRLF: byte arrays as hex,
        /// numbers with their type name, strings with their byte length, and anything else by its
        /// own ToString.
        /// </summary>
        public override string ToString()
        {
            string strbuf = string.Empty, separator = string.Empty;

            foreach (JkyItem item in Items)
            {
                FieldInfo thisField = this.GetType().GetField(item.Name);

                // 解讀任何狀況不為 null 時*，其值為 byte陣列型。
                if (thisField.FieldType.Name == "Byte[]")
                {
                    string bstr = string.Empty;
                    byte[] ary = (byte[])thisField.GetValue(this);
                    if (ary != null)
                    {
                        // Prints 16 bytes per line, each as two hex digits followed by 'h'; e.g.
                        // {0x01, 0xAB} gives "01h ABh " then a line break and "length: 2".
                        string hexString = BitConverter.ToString(ary, 0);
                        string[] hexBytes = hexString.Split('-');
                        for (int jdx = 0; jdx < hexBytes.Length; jdx += 16)
                        {
                            for (int i = jdx; (i < jdx + 16) && (i < hexBytes.Length); i++)
                                bstr += hexBytes[i] + "h ";
                            bstr += "\r\n";
                        }
                        bstr += ("length: " + ary.Length);
                    }
                    strbuf = strbuf + separator + item.Name + " ::\r\n" + bstr;
                }
                // 解讀任何狀況為數值型別*，其值為 Object 型。             
                else if (thisField.FieldType.Name == "UInt32" ||
                thisField.FieldType.Name == "Int32" ||
                thisField.FieldType.Name == "UInt16" ||
                thisField.FieldType.Name == "Int16" ||
                thisField.FieldType.Name == "Byte")
                {
                    object obj = thisField.GetValue(this);
                    if (obj != null)
                        strbuf += separator + item.Name + " = " + thisField.GetValue(this) + " (" + thisField.FieldType.Name + ")";
                    else
                        strbuf += separator + item.Name + " is null.";
                }
                else if (thisField.FieldType.Name == "uint32Reverse" ||
                thisField.FieldType.Name == "shortReverse")

                {
                    uint32Reverse dw = (uint32Reverse)thisField.GetValue(this);
                    if (dw != null)
                    {
                        // A field named command_id is shown as eight hex digits through CmdName.
                        if (item.Name == "command_id")
                            strbuf += separator + item.Name + " >> " + uint32Reverse.CmdName(dw.Value);
                        else
                            strbuf += separator + item.Name + " = " + thisField.GetValue(this).ToString();

                        strbuf += "(" + thisField.FieldType.Name + ")";
                    }
                    else
                        strbuf += separator + item.Name + " is null.";
                }
                else if (thisField.FieldType.Name == "cstring" ||
                thisField.FieldType.Name == "xstring")
                {
                    object cstr = thisField.GetValue(this);

                    if (cstr != null)
                    {
                        // Copies the item's limits onto the field before printing, so the shown
                        // length matches the limits Array would use.
                        if (((cstring)cstr).MaxLength != item.MaxLength)
                            ((cstring)cstr).MaxLength = item.MaxLength;
                        if (((cstring)cstr).MinLength != item.MinLength)
                            ((cstring)cstr).MinLength = item.MinLength;
                        thisField.SetValue(this, cstr);
                        strbuf += separator + item.Name + " = " + thisField.GetValue(this) + " (" + ((cstring)cstr).Array.Length + ")";
                    }
                    else
                        strbuf += separator + "unknown, name: " + item.Name + " type: " + thisField.FieldType.Name + " is null.";
                }
                // 解讀不明型型別，其值為 Object 型。並且得知型別名稱
                else
                {
                    object obj = thisField.GetValue(this);
                    if (obj != null)
                        strbuf += separator + "unknown, name: " + item.Name + " type: " + thisField.FieldType.Name + " value: " + thisField.GetValue(this);
                    else
                        strbuf += separator + "unknown, name: " + item.Name + " type: " + thisField.FieldType.Name + " is null.";
                }

                separator = "\r\n";
            } // end foreach

            return strbuf;
        }

        /// <summary>
        /// Sums each item's byte width without building the image, applying the same cstring and
        /// xstring rebuilds as the accessors.
        /// </summary>
        public override int Length
        {
            get
            {
                int idx = 0;
                foreach (JkyItem item in Items)
                {
                    #region Item
                    FieldInfo thisField = this.GetType().GetField(item.Name);
                    string fldtype = thisField.FieldType.Name;

                    if (fldtype == "Byte[]")
                    {
                        byte[] fieldAry = (byte[])thisField.GetValue(this);
                        if (fieldAry != null)
                            idx += fieldAry.Length;
                    }
                    else if (fldtype == "String")
                    {
                        // Follows the getter's choice: the UTF-8 count for one-byte-per-character
                        // text, otherwise ZhtEncoding or ucs-2. A null field throws here.
                        string sourceStr = thisField.GetValue(this).ToString();
                        int count = Encoding.UTF8.GetByteCount(sourceStr);
                        idx += count == sourceStr.Length ? count : (ZhtEncoding ?? Encoding.GetEncoding("ucs-2")).GetByteCount(sourceStr);
                    }
                    else if (fldtype == "cstring")
                    {
                        cstring cstr = (cstring)thisField.GetValue(this);
                        // cstring and xstring fields must be non-null, since their limits are
                        // compared first.
                        if (cstr.MinLength != item.MinLength || cstr.MaxLength != item.MaxLength)
                        {
                            cstring nstr = new cstring(cstr.CoreValue, item.MinLength, item.MaxLength);
                            cstr = nstr;
                            thisField.SetValue(this, cstr);
                        }

                        if (cstr != null)
                            idx += cstr.Array.Length;
                    }
                    else if (fldtype == "xstring")
                    {
                        xstring xstr = (xstring)thisField.GetValue(this);
                        if (xstr.MinLength != item.MinLength || xstr.MaxLength != item.MaxLength || xstr.ZeroPadding != item.ZeroPadding)
                        {
                            xstring nstr = new xstring(xstr.CoreValue, item.MinLength, item.MaxLength);
                            nstr.ZeroPadding = item.ZeroPadding;
                            xstr = nstr;
                            thisField.SetValue(this, xstr);
                        }

                        if (xstr != null)
                        {
                            // Variable limits count MaxLength once the content Length exceeds
                            // MinLength, and MinLength otherwise, matching the two widths the
                            // Array setter reads; e.g. MinLength 4 and MaxLength 20 count 20 for a
                            // Length of 6 and 4 for a Length of 3.
                            if (xstr.MaxLength != xstr.MinLength)
                            {
                                if (xstr.Length > xstr.MinLength)
                                    idx += xstr.MaxLength;
                                else
                                    idx += xstr.MinLength;
                            }
                            else
                                idx += xstr.Array.Length;
                        }
                        else
                            idx += xstr.MinLength;
                    }
                    else
                        idx += item.MaxLength;
                    #endregion
                }
                return idx;
            }
        }
    }
}
