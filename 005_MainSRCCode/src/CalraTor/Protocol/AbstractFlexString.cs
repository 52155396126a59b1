/*
 * Maps the public fields of a derived class to a flat byte layout by reflection, so that a
 * protocol record can be packed into a byte[] and unpacked from one. The constructor walks the
 * fields once and records each supported field's name and byte lengths in Items. Every later
 * member loops over Items in that order rather than over the fields. The Array getter joins each
 * field's bytes, the Array setter consumes an incoming buffer field by field with a running
 * cursor, Length predicts the byte count, and ToString renders a name/value listing. Strings are
 * encoded with TmpEncoding, or code page 950 when it is unset; numbers go through BitConverter in
 * the machine's byte order, while the Reverse wrapper types supply their own bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Reflection;

namespace CalraTor
{
    public abstract class AbstractFlexString
    {
        /// <summary>
        /// 取得此程序的編碼物件 (以防有需要在 Call Array 和 Set Array 之間指明特定編碼時使用…
        /// </summary> 
        /// <remarks>
        /// 以防有需要在 Call Array 和 Set Array 之間指明特定編碼時使用。
        /// 若此編碼有被 Call 過，則使用 cstring 的 set Array 時會因為有設定 TmpEncoding 而使用此 TmpEncoding 來做轉換…
        /// </remarks>
        public Encoding TmpEncoding;

        /// <summary>
        /// 所有 JkyItem 項目
        /// </summary>
        public List<JkyItem> Items = new List<JkyItem>();

        /// <summary>
        /// 建構式
        /// </summary>
        public AbstractFlexString()
        {
            // GetFields() is called on the concrete derived type, so whatever order it returns
            // becomes the wire order of Items. TmpEncoding and Items are public fields too, but
            // their types match no case below, so they get no item. Fields of any other unlisted
            // type are likewise left out of every conversion.
            foreach (FieldInfo fi in this.GetType().GetFields())
            {
                switch (fi.FieldType.Name)
                {
                    // Variable-length types are given 0 here. The setter treats an item MaxLength
                    // of 0 as "take every remaining byte", so such a field absorbs the rest of the
                    // buffer and any field after it receives nothing.
                    case "Byte[]":
                        Items.Add(new JkyItem(0, fi.Name));    // Byte[] 沒辦法指定長度，因為他是動態長度型態
                        break;
                    case "String":
                        Items.Add(new JkyItem(0, fi.Name));    // String 沒辦法指定長度，因為他是動態長度型態
                        break;
                    case "cstring":
                        // The lengths are read from the object already stored in the field.
                        // Derived-class field initializers run before this base constructor, so an
                        // initializer supplies these lengths; a value assigned later in the
                        // derived constructor body is not seen here.
                        cstring c = (cstring)fi.GetValue(this);
                        Items.Add(new JkyItem(c.MinLength, c.MaxLength, fi.Name));    // cstring 型態的 min/max 必須特別設定
                        break;
                    case "xstring":
                        xstring x = (xstring)fi.GetValue(this);
                        Items.Add(new JkyItem(x.MinLength, x.MaxLength, fi.Name));    // xstring 型態的 min/max 必須特別設定
                        break;
                    case "Byte":
                        // These fixed sizes match the number of bytes the setter consumes for each
                        // numeric type.
                        Items.Add(new JkyItem(1, fi.Name));    // Byte 直接給 1 即可…
                        break;
                    case "UInt16":
                    case "Int16":
                    case "ushortReverse":
                    case "shortReverse":
                        Items.Add(new JkyItem(2, fi.Name));    // Int16/UInt16 直接給 2 即可…
                        break;
                    case "Int32":
                    case "UInt32":
                    case "int32Reverse":
                    case "uint32Reverse":
                        Items.Add(new JkyItem(4, fi.Name));    // Int32/UInt32 直接給 4 即可…
                        break;
                }
            }
        }

        /// <summary>
        /// 取得該物件裡面所有欄位連在一起的 byte[]
        /// </summary>
        public virtual byte[] Array
        {
            get
            {
                // r stays null until a field contributes bytes, so with an empty Items list, or
                // only null Byte[] fields, the getter returns null rather than an empty array.
                byte[] r = null;
                int offset = 0;

                // 一個個欄位讀出來…逐一放到 r 中 (連起來)
                foreach (JkyItem ji in Items)
                {
                    FieldInfo fi = this.GetType().GetField(ji.Name);

                    // 先讀出一個欄位的 Array 器放到 b 中
                    byte[] b = null;
                    switch (fi.FieldType.Name)                  // 預設用 Ascii 編碼成 byte[]，欄位可以自行改編碼後再用 Array 屬性取出
                    {
                        case "Byte[]":                          //    Byte[] 的情況，直接將值放到 b 即可
                            byte[] fb = (byte[])fi.GetValue(this);
                            // A null Byte[] field is skipped entirely, adding no bytes and no
                            // placeholder, so the output is shorter than the layout.
                            if (fb != null)
                            {
                                b = new byte[fb.Length];
                                fb.CopyTo(b, 0);
                            }
                            else continue;
                            break;
                        case "String":                          //    String 的情況
                            string fs = (fi.GetValue(this))as string;
                            // GetBytes throws ArgumentNullException if the string field is null.
                            b = (TmpEncoding ?? Encoding.GetEncoding(950)).GetBytes(fs);     // String 型態採用 TmpEncoding (預設 950) 進行編碼變成 Bytes，與 set 解碼相同
                            break;
                        case "cstring":                         //    cstring 的情況
                            cstring cs = (cstring)fi.GetValue(this);
                            // The lengths recorded in the item at construction take precedence
                            // over the field's current lengths. A temporary cstring built with the
                            // item's lengths is filled from the field's bytes and serialized, and
                            // the field object is not changed.
                            if (cs.MinLength != ji.MinLength)   // 若度量不同…
                            {
                                cstring n = new cstring(ji.MinLength, ji.MaxLength);    // …則產生新物件…
                                n.Array = cs.Array;                                     // …且傳入同值…
                                b = n.Array;                                            // …換成新的來作…
                            }
                            else
                            {
                                // The MinLength matches but the MaxLength differs, so the value is
                                // rebuilt from the field's text with the item's MaxLength. Only
                                // the local cs is replaced.
                                if (cs.MaxLength != ji.MaxLength)
                                    cs = new cstring(cs.ToString(), ji.MaxLength);      // Max 長度和 JkyItem 不同就照原字串ㄅ
                                b = cs.Array;
                            }
                            break;
                        case "xstring":                         //    xstring 的情況
                            xstring xs = (xstring)fi.GetValue(this);
                            // Same precedence as for cstring: the item's recorded lengths decide
                            // the output, and the field's object is left as it is.
                            if (xs.MinLength != ji.MinLength)   // 若度量不同…
                            {
                                xstring n = new xstring(ji.MinLength, ji.MaxLength);    // …則產生新物件…
                                n.Array = xs.Array;                                     // …且傳入同值…
                                b = n.Array;                                            // …換成新的來作…
                            }
                            else
                            {
                                if (xs.MaxLength != ji.MaxLength)
                                {
                                    xs = new xstring(xs.ToString());                    // Max 長度和 JkyItem 不同就照原字串ㄅ
                                    xs.MaxLength = ji.MaxLength;
                                }
                            }
                            b = xs.Array;
                            break;
                        case "Byte":                            //    Byte 的情況
                            b = new byte[1] { (byte)fi.GetValue(this) };
                            break;
                        case "UInt16":                          //    UInt16 的情況
                            // BitConverter uses the host byte order, so on a little-endian machine
                            // a UInt16 of 0x0203 becomes {03, 02}. The Reverse types below produce
                            // their own byte order.
                            b = BitConverter.GetBytes((ushort)fi.GetValue(this));
                            break;
                        case "Int32":                           //    Int32 的情況
                            b = BitConverter.GetBytes((int)fi.GetValue(this));
                            break;
                        case "UInt32":                          //    UInt32 的情況
                            b = BitConverter.GetBytes((uint)fi.GetValue(this));
                            break;
                        case "Int16":                           //    Int16 的情況
                            b = BitConverter.GetBytes((short)fi.GetValue(this));
                            break;
                        // Reverse types contribute whatever their own Array property returns.
                        case "int32Reverse":
                            b = ((uint32Reverse)fi.GetValue(this)).Array;
                            break;
                        case "uint32Reverse":
                            b = ((uint32Reverse)fi.GetValue(this)).Array;
                            break;
                        case "ushortReverse":
                            b = ((ushortReverse)fi.GetValue(this)).Array;
                            break;
                        case "shortReverse":
                            b = ((ushortReverse)fi.GetValue(this)).Array;
                            break;
                        default:                                //    其他情況不處理類型…
                            continue;
                    }

                    // 將現有 r 加上本次欄位後連接起來
                    byte[] t = new byte[offset + b.Length];
                    if (offset > 0) r.CopyTo(t, 0);
                    b.CopyTo(t, offset);
                    r = t;
                    offset += b.Length;
                }

                // 回傳結果
                return r;
            }

            set
            {
                // The fallback is stored in TmpEncoding, not just used once. After any assignment
                // to Array, the getter and Length encode with it as well.
                if (TmpEncoding == null) TmpEncoding = Encoding.GetEncoding(950);

                // 解掉本身一個欄位的資料區塊
                int kk = 0;
                // kk is the read cursor into value and ll is the buffer's total length; a null
                // value throws here. Each case advances kk by the bytes it consumed, so the next
                // item starts right after.
                int ll = value.Length;
                // Once kk reaches ll the loop stops, so items beyond the end of a short buffer
                // keep the values they held before.
                foreach (JkyItem ji in Items)
                {
                    // 讀到正在處理的欄位是哪一個欄位…
                    FieldInfo fi = this.GetType().GetField(ji.Name);

                    // 不同類型的欄位給不同的處理方式…
                    switch (fi.FieldType.Name)
                    {
                        case "Byte[]":      // 若是 Byte[] 類型則以原始長度方式處理即可
                            byte[] fb = (byte[])fi.GetValue(this);
                            byte[] nb = null;

                            // MaxLength 若為 0 ，就是表示沒限制長度
                            if (ji.MaxLength == 0)
                            {
                                // 如果沒限制長度，那就把所有 byte 都算進來…
                                nb = new byte[ll - kk];
                                for (int i = kk; i < ll; i++) nb[i - kk] = value[i];
                                kk = ll;
                            }
                            else
                            {
                                // 若是有設定 MaxLength 的話，照著長度截出來使用
                                int lll = ll - kk;
                                // The slice is min(remaining, MaxLength). With 10 bytes left and
                                // MaxLength 4, 4 bytes are stored and kk moves by 4; if fewer
                                // bytes remain, the field gets a shorter array.
                                if (lll > ji.MaxLength) lll = ji.MaxLength;
                                nb = new byte[lll];
                                for (int i = 0; i < lll; i++) nb[i] = value[i + kk];
                                kk += lll;
                            }

                            // 最後將處理完後的結果放入 Item 中
                            fi.SetValue(this, nb);
                            break;
                        case "String":      // 若是 String 類型則以 TmpEncoding 為編碼進行解碼
                            string fs = String.Empty;

                            // MaxLength 若為 0 ，就是表示沒限制長度
                            if (ji.MaxLength == 0)
                            {
                                // 沒限制長度的話，只解目前欄位剩下的 bytes 數，然後無條件捨去！
                                fs = TmpEncoding.GetString(value, kk, ll - kk);
                                fi.SetValue(this, fs);
                                kk = ll;
                            }
                            else
                            {
                                // 若是有設定 MaxLength 的話，照著長度截出來使用
                                int lll = ll - kk;
                                if (lll > ji.MaxLength) lll = ji.MaxLength;
                                fs = TmpEncoding.GetString(value, kk, lll);
                                fi.SetValue(this, fs);
                                kk += lll;
                            }
                            break;
                        case "cstring":     // 若是 cstring 類型則以遇到 NULL 換行或是預設長度為準
                            cstring cs = (cstring)fi.GetValue(this);
                            byte[] lb = null;

                            // MaxLength 若為 0 ，就是表示沒限制長度
                            if (ji.MaxLength == 0)
                            {
                                // 沒限制長度的話，遇到 NULL(0) 換行或是一直到本欄位最後為止…
                                int p = kk;
                                // Scans for the first 0 byte from the cursor, and the NUL is kept
                                // in lb. For 41 42 00 43 at kk, lb = {41, 42, 00} and kk advances
                                // by 3, leaving 43 for the next item.
                                for (; p < ll; p++) if (value[p] == 0) break;
                                if (p >= ll)
                                    lb = new byte[ll - kk];             // 整欄位都沒 NULL 控制碼…沒辦法
                                else
                                    lb = new byte[p + 1 - kk];          // 有 NULL 控制碼…就到此為止～
                                for (int i = kk; i < kk + lb.Length; i++) lb[i - kk] = value[i];     // 來做處理，注意右邊的 NULL
                                kk += lb.Length;
                            }
                            else
                            {
                                // 有限制長度的話…先觀察是否有 NULL(0)
                                if (cs.MinLength > 0 && value[kk + cs.MinLength - 1] == (byte)0)
                                {
                                    // 若有 NULL(0)，則照著長度截出來使用
                                    lb = new byte[cs.MinLength];
                                    for (int i = 0; i < lb.Length; i++) lb[i] = value[i + kk];
                                    kk += cs.MinLength;
                                }
                                else
                                {
                                    // 若無 NULL(0)，則照著 MaxLength 長度截出來使用
                                    int lll = ll - kk;
                                    if (lll > ji.MaxLength) lll = ji.MaxLength;
                                    for (int i = 0; i < lll; i++) if (value[i + kk] == 0) { lll = i + 1; break; }    // 遇到 NULL(0) 就到此為止
                                    lb = new byte[lll];
                                    for (int i = 0; i < lll; i++) lb[i] = value[i + kk];
                                    kk += lll;
                                }
                            }

                            // 最後將處理完後的結果放入 Item 中
                            cs.Array = lb;
                            break;
                        case "xstring":     // 若是 xstring 類型則以預設長度為準
                            xstring xs = (xstring)fi.GetValue(this);
                            byte[] xb = null;

                            // MaxLength 若為 0 ，就是表示沒限制長度，全部歸入…
                            if (ji.MaxLength == 0)
                            {
                                xb = new byte[ll - kk];
                                for (int i = kk; i < ll; i++) xb[i-kk] = value[i];
                                kk = ll;
                            }
                            else
                            {
                                // 若有設定 MaxLength，照著 MinLength 長度截出來使用…
                                int lll = ll - kk;
                                // Here the slice is bounded by the item's MinLength, not its
                                // MaxLength. With MinLength 6, MaxLength 20 and 10 bytes left, 6
                                // bytes are taken.
                                if (lll > ji.MinLength) lll = ji.MinLength;
                                xb = new byte[lll];
                                for (int i = 0; i < lll; i++) xb[i] = value[i + kk];
                                kk += lll;
                            }

                            // 最後將處理完後的結果放入 Item 中
                            xs.Array = xb;
                            break;
                        case "Byte":    // 處理 Byte 和 Int16、Int32 直接換行就好囉 ~ 以原始型態處理
                            byte bt = (byte)fi.GetValue(this);
                            // Takes the single byte at the cursor; if the buffer has no byte left
                            // here, indexing throws.
                            fi.SetValue(this, value[kk]);
                            kk += 1;
                            break;
                        case "UInt16":
                            ushort us = (ushort)fi.GetValue(this);
                            // BitConverter reads in host byte order and throws when fewer than 2
                            // bytes remain at kk. The Int32, UInt32 and Int16 cases below follow
                            // the same rule with their own sizes.
                            fi.SetValue(this, BitConverter.ToUInt16(value, kk));
                            kk += 2;
                            break;
                        case "Int32":
                            int j = (int)fi.GetValue(this);
                            fi.SetValue(this, BitConverter.ToInt32(value, kk));
                            kk += 4;
                            break;
                        case "UInt32":
                            uint ui = (uint)fi.GetValue(this);
                            fi.SetValue(this, BitConverter.ToUInt32(value, kk));
                            kk += 4;
                            break;
                        case "Int16":
                            short s = (short)fi.GetValue(this);
                            fi.SetValue(this, BitConverter.ToInt16(value, kk));
                            kk += 2;
                            break;
                        case "int32Reverse":
                            uint32Reverse intrev = (uint32Reverse)fi.GetValue(this);
                            // Exactly 4 bytes are copied out and interpreted by the wrapper's
                            // Array setter. If fewer than 4 remain, the indexing throws
                            // IndexOutOfRangeException.
                            byte[] intr = new byte[4];
                            intr[0] = value[kk];
                            intr[1] = value[kk + 1];
                            intr[2] = value[kk + 2];
                            intr[3] = value[kk + 3];
                            intrev.Array = intr;
                            kk += 4;
                            break;
                        case "uint32Reverse":
                            uint32Reverse uintrev = (uint32Reverse)fi.GetValue(this);
                            byte[] uintr = new byte[4];
                            uintr[0] = value[kk];
                            uintr[1] = value[kk + 1];
                            uintr[2] = value[kk + 2];
                            uintr[3] = value[kk + 3];
                            uintrev.Array = uintr;
                            kk += 4;
                            break;
                        case "ushortReverse":
                            ushortReverse ushortrev = (ushortReverse)fi.GetValue(this);
                            // Same as the 4-byte case, but with 2 bytes.
                            byte[] ushortr = new byte[2];
                            ushortr[0] = value[kk];
                            ushortr[1] = value[kk + 1];
                            ushortrev.Array = ushortr;
                            kk += 2;
                            break;
                        case "shortReverse":
                            ushortReverse shortrev = (ushortReverse)fi.GetValue(this);
                            byte[] shortr = new byte[2];
                            shortr[0] = value[kk];
                            shortr[1] = value[kk + 1];
                            shortrev.Array = shortr;
                            kk += 2;
                            break;
                        default:
                            // An unrecognised type consumes no bytes and also skips the
                            // end-of-buffer check.
                            continue;
                    }

                    // 若 ll(value 總長度) 不比 kk(現在處理到哪) 大的話…
                    //    表示解完了！不需要繼續解了！！就這樣跳離 foreach 吧！
                    if (kk >= ll) break;    // 已經解完啦！
                }
            }
        }

        /// <summary>
        /// 覆寫屬性來顯示這 struct 的結果
        /// </summary>
        /// <returns>這 struct 的結果</returns>
        public override string ToString()
        {
            // r accumulates the text. rr is empty for the first entry and CRLF afterwards, so
            // lines are joined without a leading or trailing break.
            string r = string.Empty;
            string rr = string.Empty;

            foreach (JkyItem ji in Items)
            {
                FieldInfo fi = this.GetType().GetField(ji.Name);
                switch (fi.FieldType.Name)
                {
                    case "Byte[]":
                        var show = string.Empty;
                        byte[] data = (byte[])fi.GetValue(this);
                        // A null array prints only the "Name ::" header with nothing under it.
                        if (data != null)
                        {
                            // BitConverter.ToString yields text like "0A-FF". Splitting on '-' and
                            // writing 16 entries per line with an "h" suffix turns {0x0A, 0xFF}
                            // into "0Ah FFh " followed by CRLF.
                            string result = BitConverter.ToString(data, 0);
                            string[] byteArray =  result.Split('-');
                            for (int i = 0; i < byteArray.Length; i += 16)
                            {
                                for (int j = i; j <  i + 16 && j < byteArray.Length; j ++)
                                    show += byteArray[j] + @"h ";
                                show += "\r\n";
                            }
                        }
                        r += rr + ji.Name + " ::\r\n" + show;
                        break;
                    default:
                        // Before printing, the field object's MinLength and MaxLength are
                        // overwritten with the item's, so calling ToString changes these field
                        // lengths as a side effect.
                        if (fi.FieldType.Name == "cstring" || fi.FieldType.Name == "xstring")
                        {
                            var prop = fi.GetValue(this);
                            if (((JkyItem)prop).MaxLength != ji.MaxLength) ((JkyItem)prop).MaxLength = ji.MaxLength;
                            if (((JkyItem)prop).MinLength != ji.MinLength) ((JkyItem)prop).MinLength = ji.MinLength;
                        }
                        // A null field of a non-array type makes the ToString call throw
                        // NullReferenceException.
                        r += rr + ji.Name + " = [" + fi.GetValue(this).ToString() + "]";
                        break;
                }
               rr = "\r\n";
            }
            return r;
        }

        /// <summary>
        /// 取得本物件 Array 之長度 (bytes)
        /// </summary>
        public virtual int Length
        {
            get
            {
                // Sums the per-item sizes in Items order, without building the full array.
                int r = 0;

                foreach (JkyItem ji in Items)
                {
                    FieldInfo fi = this.GetType().GetField(ji.Name);
                    switch (fi.FieldType.Name)
                    {
                        case "Byte[]":
                            byte[] fb = (byte[])fi.GetValue(this);
                            // A null array adds 0, matching the getter, which skips it.
                            if (fb != null) r = r + fb.Length;
                            break;
                        case "String":
                            // Uses the same encoding fallback as the getter but does not store it;
                            // a null string field throws here.
                            r = r + (TmpEncoding ?? Encoding.GetEncoding(950)).GetByteCount(fi.GetValue(this).ToString());
                            break;
                        case "cstring":
                        case "xstring":
                            // MaxLength 為 0 時用管系統 cstring 的行為計算長度
                            if (ji.MaxLength == 0)
                            {
                                // For unlimited or ranged items, the field's lengths are synced to
                                // the item's and the size is measured by building the field's
                                // Array. Unlike the getter, this writes the item's lengths into
                                // the field object.
                                cstring fs = (cstring)fi.GetValue(this);
                                if (fs.MaxLength != ji.MaxLength) fs.MaxLength = ji.MaxLength;
                                if (fs.MinLength != ji.MinLength) fs.MinLength = ji.MinLength;
                                r = r + ((cstring)fi.GetValue(this)).Array.Length;
                            }else
                            if (ji.MaxLength != ji.MinLength) {
                                cstring fs = (cstring)fi.GetValue(this);
                                if (fs.MaxLength != ji.MaxLength) fs.MaxLength = ji.MaxLength;
                                if (fs.MinLength != ji.MinLength) fs.MinLength = ji.MinLength;
                                r = r + ((cstring)fi.GetValue(this)).Array.Length;
                            }
                            else
                            r = r + ji.MaxLength;
                            break;
                        default:
                            // Numeric and Reverse types add the item's MaxLength instead of
                            // measuring the value.
                            r = r + ji.MaxLength;
                            break;
                    }
                }

                return r;
            }
        }
    }
}
