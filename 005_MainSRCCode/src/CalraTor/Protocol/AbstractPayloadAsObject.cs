using System;
using System.Collections.Generic;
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
        private System.Text.Encoding enc = null;
        private List<JkyItem> Items = new List<JkyItem>();

        public AbstractPayloadAsObject() : base()
        {
            foreach (System.Reflection.FieldInfo thisProperty in this.GetType().GetFields())
            {
                string fldtype = thisProperty.FieldType.Name;

                if (fldtype == "Byte[]")
                {
                    byte[] ary = (byte[])thisProperty.GetValue(this);
                    if (ary == null)
                        Items.Add(new JkyItem(0, thisProperty.Name));
                    else
                        Items.Add(new JkyItem(ary.Length, thisProperty.Name));
                }
                else if (fldtype == "String")
                    Items.Add(new JkyItem(0, thisProperty.Name));
                else if (fldtype == "cstring")
                {
                    cstring ary = (cstring)thisProperty.GetValue(this);
                    Items.Add(new JkyItem(ary.MinLength, ary.MaxLength, thisProperty.Name));
                }
                else if (fldtype == "xstring")
                {
                    xstring ary = (xstring)thisProperty.GetValue(this);

                    JkyItem item = new JkyItem(ary.MinLength, ary.MaxLength, thisProperty.Name);
                    item.ZeroPading = ary.ZeroPading;
                    Items.Add(item);
                }
                else if (fldtype == "Byte")
                    Items.Add(new JkyItem(1, thisProperty.Name));
                else if (fldtype == "UInt16" || fldtype == "Int16")
                    Items.Add(new JkyItem(2, thisProperty.Name));
                else if (fldtype == "shortReverse" || fldtype == "ushortReverse")
                {
                    Items.Add(new JkyItem(2, thisProperty.Name));
                    object value = thisProperty.GetValue(this);
                    if (value == null)
                    {
                        ushortReverse nu = new ushortReverse();
                        thisProperty.SetValue(this, nu);
                    }
                }
                else if (fldtype == "int32Reverse" || fldtype == "uint32Reverse")
                {
                    Items.Add(new JkyItem(4, thisProperty.Name));
                    object value = thisProperty.GetValue(this);
                    if (value == null)
                    {
                        uint32Reverse nu = new uint32Reverse();
                        thisProperty.SetValue(this, nu);
                    }
                }
                else if (fldtype == "UInt32" || fldtype == "Int32")
                    Items.Add(new JkyItem(4, thisProperty.Name));
            }
        }

        public override System.Text.Encoding ZhtEncoding
        {
            get
            {
                return enc;
            }
            set
            {
                foreach (JkyItem item in Items)
                    item.ZhtEncoding = value;

                enc = value;
            }
        }

        public void ChangeXLength(string fldName, int argment)
        {
            foreach (JkyItem item in Items)
            {
                System.Reflection.FieldInfo thisProperty = this.GetType().GetField(item.Name);
                string fldtype = thisProperty.FieldType.Name;

                if (fldtype == "cstring" && item.Name == fldName)
                {
                    cstring ary = (cstring)thisProperty.GetValue(this);

                    if (item.MaxLength != 0)
                    {
                        int MinLength = ary.MinLength;

                        ary.MaxLength += argment; item.MaxLength += argment;
                        if (ary.MinLength == MinLength)
                        {
                            ary.MinLength += argment; item.MinLength += argment;
                        }

                        thisProperty.SetValue(this, ary);
                    }
                }
                else if (fldtype == "xstring" && item.Name == fldName)
                {
                    xstring ary = (xstring)thisProperty.GetValue(this);

                    if (item.MaxLength != 0)
                    {
                        int MinLength = ary.MinLength;

                        ary.MaxLength += argment; item.MaxLength += argment;
                        if (ary.MinLength == MinLength)
                        {
                            ary.MinLength += argment; item.MinLength += argment;
                        }

                        thisProperty.SetValue(this, ary);
                    }
                }
            }
        }
        public override byte[] Array
        {
            get
            {
                byte[] value = null;
                int idx = 0;
                foreach (JkyItem item in Items)
                {
                    #region Item
                    System.Reflection.FieldInfo thisProperty = this.GetType().GetField(item.Name);
                    byte[] SouceAry = null;
                    string fldtype = thisProperty.FieldType.Name;

                    if (fldtype == "Byte[]")
                    {
                        byte[] MaxLengthAry = (byte[])thisProperty.GetValue(this);
                        if (MaxLengthAry != null)
                        {
                            SouceAry = new byte[MaxLengthAry.Length];
                            MaxLengthAry.CopyTo(SouceAry, 0);
                        }
                        else
                            continue;
                    }
                    else if (fldtype == "String")
                    {
                        string SourceStr = (string)thisProperty.GetValue(this) as string;
                        SouceAry = System.Text.Encoding.UTF8.GetBytes(SourceStr);
                        #region 如果Data不等於Encoding的GetByteCount ,要判斷是否有中文轉型的支援不然用ucs-2
                        if (SouceAry.Length != SourceStr.Length)
                        {
                            if (ZhtEncoding != null)
                                SouceAry = ZhtEncoding.GetBytes(SourceStr);
                            else
                                SouceAry = System.Text.Encoding.GetEncoding("ucs-2").GetBytes(SourceStr);
                        }
                        #endregion
                    }
                    else if (fldtype == "cstring")
                    {
                        cstring cstr = (cstring)thisProperty.GetValue(this);
                        if (cstr == null)
                            continue;

                        if (cstr.MinLength != item.MinLength || cstr.MaxLength != item.MaxLength)
                        {
                            cstring nstr = new cstring(cstr.CoreValue, item.MinLength, item.MaxLength);
                            cstr = nstr;
                            thisProperty.SetValue(this, cstr);
                        }

                        SouceAry = cstr.Array;
                    }
                    else if (fldtype == "xstring")
                    {
                        xstring xstr = (xstring)thisProperty.GetValue(this);
                        if (xstr == null)
                            continue;

                        if (xstr.MinLength != item.MinLength || xstr.MaxLength != item.MaxLength || xstr.ZeroPading != item.ZeroPading)
                        {
                            xstring nstr = new xstring(xstr.CoreValue, item.MinLength, item.MaxLength);
                            nstr.ZeroPading = item.ZeroPading;
                            xstr = nstr;
                            thisProperty.SetValue(this, xstr);
                        }

                        SouceAry = xstr.Array;
                    }
                    else if (fldtype == "Byte")
                        SouceAry = new byte[] { (byte)thisProperty.GetValue(this) };
                    else if (fldtype == "Int16")
                        SouceAry = BitConverter.GetBytes((short)thisProperty.GetValue(this));
                    else if (fldtype == "UInt16")
                        SouceAry = BitConverter.GetBytes((UInt16)thisProperty.GetValue(this));
                    else if (fldtype == "Int32")
                        SouceAry = BitConverter.GetBytes((Int32)thisProperty.GetValue(this));
                    else if (fldtype == "UInt32")
                        SouceAry = BitConverter.GetBytes((UInt32)thisProperty.GetValue(this));
                    else if (fldtype == "uint32Reverse" || fldtype == "int32Reverse")
                    {
                        object equ = thisProperty.GetValue(this);
                        if (equ == null)
                        {
                            uint32Reverse nu = new uint32Reverse();
                            thisProperty.SetValue(this, nu);
                            equ = nu;
                        }
                        SouceAry = ((uint32Reverse)equ).Array;
                    }
                    else if (fldtype == "ushortReverse" || fldtype == "shortReverse")
                        SouceAry = ((ushortReverse)thisProperty.GetValue(this)).Array;
                    else
                        continue;

                    byte[] combAry = new byte[idx + SouceAry.Length];
                    if (idx > 0) value.CopyTo(combAry, 0);

                    // 位移名稱集合的索引直, 用組合陣列集合的 Offset+插入值.Len 為位移量
                    SouceAry.CopyTo(combAry, idx);
                    value = combAry;

                    idx += SouceAry.Length;
                    #endregion
                }

                return value;
            }
            set
            {
                int MaxLength = value.Length, idx = 0;

                foreach (JkyItem item in Items)
                {
                    System.Reflection.FieldInfo thisProperty = this.GetType().GetField(item.Name);
                    string fldtype = thisProperty.FieldType.Name;
                    if (fldtype == "Byte[]")
                    {
                        byte[] newAry = null;
                        if (item.MaxLength == 0)
                        {
                            newAry = new byte[MaxLength - idx];
                            for (int i = idx; i < MaxLength; i++)
                                newAry[i - idx] = value[i];

                            idx = MaxLength;
                        }
                        else
                        {
                            int count = MaxLength - idx;
                            if (count > item.MaxLength)
                                count = item.MaxLength;

                            newAry = new byte[count];
                            for (int i = 0; i < count; i++)
                                newAry[i] = value[i + idx];

                            idx += count;
                        }
                        thisProperty.SetValue(this, newAry);
                    }
                    else if (fldtype == "String")
                    {
                        string SourceString = string.Empty;
                        if (item.MaxLength == 0)
                        {
                            SourceString = ZhtEncoding.GetString(value, idx, MaxLength - idx);
                            thisProperty.SetValue(this, SourceString);

                            idx = MaxLength;
                        }
                        else
                        {
                            int count = MaxLength - idx;
                            if (count > item.MaxLength)
                                count = item.MaxLength;

                            SourceString = ZhtEncoding.GetString(value, idx, count);
                            thisProperty.SetValue(this, SourceString);

                            idx += count;
                        }
                    }
                    else if (fldtype == "cstring")
                    {
                        cstring cstr = (cstring)thisProperty.GetValue(this);
                        if (cstr.MinLength != item.MinLength || cstr.MaxLength != item.MaxLength)
                        {
                            cstring nstr = new cstring(cstr.CoreValue, item.MinLength, item.MaxLength);
                            cstr = nstr;
                            thisProperty.SetValue(this, cstr);
                        }

                        byte[] srcAry = null;
                        if (item.MaxLength == 0)
                        {
                            int _idx = idx;
                            for (; _idx < MaxLength; _idx++)
                                if (value[_idx] == 0)
                                    break;

                            if (_idx >= MaxLength)
                                srcAry = new byte[MaxLength - idx];
                            else
                                srcAry = new byte[_idx + 1 - idx];

                            for (int i = idx; i < idx + srcAry.Length; i++)
                                srcAry[i - idx] = value[i];

                            idx += srcAry.Length;
                        }
                        else
                        {
                            if (cstr.MinLength > 0 && value[idx + cstr.MinLength - 1] == 0)
                            {
                                srcAry = new byte[cstr.MinLength];
                                for (int i = 0; i < srcAry.Length; i++)
                                    srcAry[i] = value[i + idx];
                                idx += cstr.MinLength;
                            }
                            else
                            {
                                int count = MaxLength - idx;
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
                        xstring xstr = (xstring)thisProperty.GetValue(this);
                        if (xstr.MinLength != item.MinLength || xstr.MaxLength != item.MaxLength || xstr.ZeroPading != item.ZeroPading)
                        {
                            xstring nstr = new xstring(xstr.CoreValue, item.MinLength, item.MaxLength);
                            nstr.ZeroPading = item.ZeroPading;
                            xstr = nstr;
                            thisProperty.SetValue(this, xstr);
                        }

                        int count;
                        byte[] srcAry = null;
                        if (item.MaxLength == 0)
                        {
                            count = MaxLength - idx;
                            srcAry = new byte[count];
                            for (int i = idx; i < MaxLength; i++)
                                srcAry[i - idx] = value[i];

                            idx = MaxLength;
                        }
                        else
                        {
                            count = MaxLength - idx;
                            if (item.MinLength!=item.MaxLength)
                            {
                                if (xstr.MinLength > 0 && value[idx + xstr.MinLength - 1] == 0)
                                    count = xstr.MinLength;
                                else
                                    count = xstr.MaxLength;
                            }
                            else
                            {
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

                        xstr.Array = srcAry;
                    }
                    else if (fldtype == "Byte")
                    {
                        thisProperty.SetValue(this, value[idx]);
                        idx++;
                    }
                    else if (fldtype == "UInt16")
                    {
                        thisProperty.SetValue(this, BitConverter.ToUInt16(value, idx));
                        idx += 2;
                    }
                    else if (fldtype == "Int32")
                    {
                        thisProperty.SetValue(this, BitConverter.ToInt32(value, idx));
                        idx += 4;
                    }
                    else if (fldtype == "UInt32")
                    {
                        thisProperty.SetValue(this, BitConverter.ToUInt32(value, idx));
                        idx += 4;
                    }
                    else if (fldtype == "Int16")
                    {
                        thisProperty.SetValue(this, BitConverter.ToInt16(value, idx));
                        idx += 2;
                    }
                    else if (fldtype == "int32Reverse" || fldtype == "uint32Reverse")
                    {
                        uint32Reverse dw = (uint32Reverse)thisProperty.GetValue(this);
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
                        ushortReverse dw = (ushortReverse)thisProperty.GetValue(this);
                        byte[] ary = new byte[2];
                        ary[0] = value[idx];
                        ary[1] = value[idx + 1];
                        dw.Array = ary;
                        idx += 2;
                    }
                    else
                        continue;

                    if (idx >= MaxLength)
                        break;
                }
            }
        }


        public override string ToString()
        {
            string strbuf = string.Empty, cvs = string.Empty;

            foreach (JkyItem item in Items)
            {
                System.Reflection.FieldInfo thisProperty = this.GetType().GetField(item.Name);

                // 解讀任何狀況不為 null 時*，其值為 byte陣列型。
                if (thisProperty.FieldType.Name == "Byte[]")
                {
                    string bstr = string.Empty;
                    byte[] ary = (byte[])thisProperty.GetValue(this);
                    if (ary != null)
                    {
                        string BitConverterString = BitConverter.ToString(ary, 0);
                        string[] BitConverterAry = BitConverterString.Split('-');
                        for (int jdx = 0; jdx < BitConverterAry.Length; jdx += 16)
                        {
                            for (int i = jdx; (i < jdx + 16) && (i < BitConverterAry.Length); i++)
                                bstr += BitConverterAry[i] + "h ";
                            bstr += "\r\n";
                        }
                        bstr += ("length: " + ary.Length);
                    }
                    strbuf = strbuf + cvs + item.Name + " ::\r\n" + bstr;
                }
                // 解讀任何狀況為數值型別*，其值為 Object 型。             
                else if (thisProperty.FieldType.Name == "UInt32" ||
                thisProperty.FieldType.Name == "Int32" ||
                thisProperty.FieldType.Name == "UInt16" ||
                thisProperty.FieldType.Name == "Int16" ||
                thisProperty.FieldType.Name == "Byte")
                {
                    object obj = thisProperty.GetValue(this);
                    if (obj != null)
                        strbuf += cvs + item.Name + " = " + thisProperty.GetValue(this) + " (" + thisProperty.FieldType.Name + ")";
                    else
                        strbuf += cvs + item.Name + " is null.";
                }
                else if (thisProperty.FieldType.Name == "uint32Reverse" ||
                thisProperty.FieldType.Name == "shortReverse")

                {
                    uint32Reverse dw = (uint32Reverse)thisProperty.GetValue(this);
                    if (dw != null)
                    {
                        if (item.Name == "command_id")
                            strbuf += cvs + item.Name + " >> " + uint32Reverse.CmdName(dw.Value);
                        else
                            strbuf += cvs + item.Name + " = " + thisProperty.GetValue(this).ToString();

                        strbuf += "(" + thisProperty.FieldType.Name + ")";
                    }
                    else
                        strbuf += cvs + item.Name + " is null.";
                }
                else if (thisProperty.FieldType.Name == "cstring" ||
                thisProperty.FieldType.Name == "xstring")
                {
                    object cstr = thisProperty.GetValue(this);

                    if (cstr != null)
                    {
                        if (((cstring)cstr).MaxLength != item.MaxLength)
                            ((cstring)cstr).MaxLength = item.MaxLength;
                        if (((cstring)cstr).MinLength != item.MinLength)
                            ((cstring)cstr).MinLength = item.MinLength;
                        thisProperty.SetValue(this, cstr);
                        strbuf += cvs + item.Name + " = " + thisProperty.GetValue(this) + " (" + ((cstring)cstr).Array.Length + ")";
                    }
                    else
                        strbuf += cvs + "unknown, name: " + item.Name + " type: " + thisProperty.FieldType.Name + " is null.";
                }
                // 解讀不明型型別，其值為 Object 型。並且得知型別名稱
                else
                {
                    object obj = thisProperty.GetValue(this);
                    if (obj != null)
                        strbuf += cvs + "unknown, name: " + item.Name + " type: " + thisProperty.FieldType.Name + " value: " + thisProperty.GetValue(this);
                    else
                        strbuf += cvs + "unknown, name: " + item.Name + " type: " + thisProperty.FieldType.Name + " is null.";
                }

                cvs = "\r\n";
            } // end foreach

            return strbuf;
        }

        public override int Length
        {
            get
            {
                int idx = 0;
                foreach (JkyItem item in Items)
                {
                    #region Item
                    System.Reflection.FieldInfo thisProperty = this.GetType().GetField(item.Name);
                    string fldtype = thisProperty.FieldType.Name;

                    if (fldtype == "Byte[]")
                    {
                        byte[] MaxLengthAry = (byte[])thisProperty.GetValue(this);
                        if (MaxLengthAry != null)
                            idx += MaxLengthAry.Length;
                    }
                    else if (fldtype == "String")
                    {
                        string SourceStr = thisProperty.GetValue(this).ToString();
                        int count = System.Text.Encoding.UTF8.GetByteCount(SourceStr);
                        idx += count == SourceStr.Length ? count : (ZhtEncoding ?? System.Text.Encoding.GetEncoding("ucs-2")).GetByteCount(SourceStr);
                    }
                    else if (fldtype == "cstring")
                    {
                        cstring cstr = (cstring)thisProperty.GetValue(this);
                        if (cstr.MinLength != item.MinLength || cstr.MaxLength != item.MaxLength)
                        {
                            cstring nstr = new cstring(cstr.CoreValue, item.MinLength, item.MaxLength);
                            cstr = nstr;
                            thisProperty.SetValue(this, cstr);
                        }

                        if (cstr != null)
                            idx += cstr.Array.Length;
                    }
                    else if (fldtype == "xstring")
                    {
                        xstring xstr = (xstring)thisProperty.GetValue(this);
                        if (xstr.MinLength != item.MinLength || xstr.MaxLength != item.MaxLength || xstr.ZeroPading != item.ZeroPading)
                        {
                            xstring nstr = new xstring(xstr.CoreValue, item.MinLength, item.MaxLength);
                            nstr.ZeroPading = item.ZeroPading;
                            xstr = nstr;
                            thisProperty.SetValue(this, xstr);
                        }

                        if (xstr != null)
                        {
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
