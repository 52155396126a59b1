/*
 * Turns a subclass's public fields into HTTP request text and splits received HTTP text back into
 * fields. The constructor records field names, in NameListInOrder when given or else in reflection
 * order. Only these keys and their order are used later, because each render reads the field
 * values again by reflection. The Array getter renders either a query string or a head followed by
 * a body and returns it as UTF-8. The setter splits the incoming text at the first blank line into
 * the first two recorded fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Configuration;
using System.Reflection;
using System.Text;

namespace CalraTor
{
    /// <summary>
    /// <para>Http 通訊協定的參數系皆已 Serialize 為可閱讀的文字字串呈現，在此的目的是在資料組合消化吸收後再轉為陣列。</para>
    /// </summary>
    public class DatagramFactory : AbstractDatagram
    {
        /// <summary>
        /// Passes the protocol straight to the base datagram and adds nothing else.
        /// </summary>
        public DatagramFactory(AbstractProtocol prtl) : base(prtl)
        { }
    }


    /// <summary>
    /// 相當於一支電文的結構作用，Payload, Protocol 皆可相呼應，每一板塊之欄位依宣告以 Reflection 的方式取得，再與實際上存放的方式作 mapping；
    /// Prefix 開頭的子類屬之關鍵字會被放前、Xml結尾的會多個左右角括號,都是依個別存放時的型態作處理。
    /// </summary>
    public abstract class AbstractPayloadAsPrimeType : AbstractPayloadMorphology
    {
        private static LogSingleton log;
        private bool isHttpGet = false;
        /// <summary>
        /// Defaults to the UCS-2 encoding; the rendering and parsing in this class use UTF-8
        /// instead.
        /// </summary>
        private Encoding zhtEncoding = Encoding.GetEncoding("UCS-2");
        private byte[] array;

        private bool isContentXmlUrlEncoded = false;

        public static LogSingleton Log
        {
            get
            {
                if (log == null)
                {
                    // Created on first use; it changes the process's current directory to the
                    // FmsWorkPath setting, or else the application base directory, before opening
                    // the log under a relative path.
                    Directory.SetCurrentDirectory(ConfigurationManager.AppSettings["FmsWorkPath"] ?? AppDomain.CurrentDomain.BaseDirectory);
                    log = LogSingleton.InitLog((ConfigurationManager.AppSettings["LogFileBasePath"] ?? "Log") + "\\HtmlText", "Log");
                }

                return log;
            }
        }

        /// <summary>
        /// pIsHttpGet fixes, for the object's lifetime, whether Array renders a query string or a
        /// head and body.
        /// </summary>
        public AbstractPayloadAsPrimeType(bool pIsHttpGet) : base()
        {
            isHttpGet = pIsHttpGet;

            // 如果指定存入 Items 集合的 key 順序，依指定的順序
            if (NameListInOrder != null)
            {
                foreach (string name in NameListInOrder)
                {
                    FieldInfo thisField = this.GetType().GetField(name);
                    object fieldValue = thisField.GetValue(this);
                    string key = thisField.Name;
                    if (fieldValue != null)
                        Items.Add(key, fieldValue);
                    else
                        Items.Add(key, null);
                }
            }
            else
            {
                foreach (FieldInfo thisField in this.GetType().GetFields())
                {
                    object fieldValue = thisField.GetValue(this);
                    string key = thisField.Name;
                    if (fieldValue != null)
                        Items.Add(key, fieldValue);
                    else
                        Items.Add(key, null);
                }
            }
        }

        /// <summary>
        /// (Span) 指定 Items 集合中的 key 次序
        /// </summary>
        public virtual string[] NameListInOrder
        {
            get;
            set;
        }

        public override Encoding ZhtEncoding
        {
            get
            {
                return zhtEncoding;
            }
            set
            {
                zhtEncoding = value;
            }
        }

        /// <summary>
        /// Keys give the layout order; the values stored at construction are never read back by the
        /// methods below.
        /// </summary>
        private Dictionary<string, object> Items = new Dictionary<string, object>();

        public bool IsHttpGet
        {
            get { return isHttpGet; }
        }

        /// <summary>
        /// <para> 當指定為url encoding才會把中括號編碼掉</para>
        /// </summary>
        public bool IsContentXmlUrlEncoded
        {
            get { return isContentXmlUrlEncoded; }
            set { isContentXmlUrlEncoded = value; }
        }

        public override byte[] Array
        {
            // Each read renders afresh, and a POST render also updates the ContentLength field as
            // a side effect.
            get
            {
                string buf = string.Empty;
                if (IsHttpGet)
                    buf = FromFieldsToHttpGet();
                else
                    buf = FromFieldsToHttpPost();


                return Encoding.UTF8.GetBytes(buf);
            }

            // 從解析 Http Datagram 過來的是 byte[] 陣列型。
            set
            {
                array = value;
                FromPayloadToItems(value);
            }
        }

        // 組合後緣的資料段, Prefix 開的除外前面，Xml 結尾則加左右角括號
        private string FromFieldsToHttpPost()
        {
            // The body is built first because MakeContentFromFields sets the ContentLength field,
            // which the head loop then emits. The head loop stops after the prefixEndOfHead key;
            // without that key every field lands in the head and the body is empty.
            string content = MakeContentFromFields(), body = string.Empty;

            foreach (KeyValuePair<string, object> item in Items)
            {
                FieldInfo thisField = this.GetType().GetField(item.Key);
                object fieldValue = thisField.GetValue(this);
                string ans = string.Empty;

                // Prefix keys contribute their raw value with no tag or key name.
                if (item.Key.ToLower().StartsWith("prefix"))
                {
                    if (fieldValue != null)
                    {
                        body += fieldValue;
                        ans = fieldValue.ToString();
                    }
                }
                else
                {
                    // A key ending in Xml is wrapped in a tag named by the key without that
                    // suffix, e.g. TitleXml holding abc gives <Title>abc</Title>; DateTime values
                    // use the RFC 1123 pattern "R".
                    if (item.Key.EndsWith("Xml", StringComparison.OrdinalIgnoreCase))
                    {
                        string xtag = item.Key.Substring(0, item.Key.Length - 3);
                        if (fieldValue != null)
                        {
                            if (thisField.FieldType.Name == "DateTime")
                                ans = "<" + xtag + ">" + ((DateTime)fieldValue).ToString("R") + "</" + xtag + ">";
                            else
                                ans = "<" + xtag + ">" + fieldValue + "</" + xtag + ">";
                            body += ans;
                        }
                    }
                    else
                    {
                        if (fieldValue != null)
                        {
                            if (thisField.FieldType.Name == "DateTime")
                                ans = ((DateTime)fieldValue).ToString("R");
                            else
                                ans += fieldValue;

                            body += ans;
                        }
                    }
                }

                if (item.Key.ToLower() == "prefixendofhead")
                {
                    break;
                }
            }

            body += content;
            return body;
        }

        /// <summary>
        /// Renders only the fields after the prefixEndOfHead key, with the same prefix, Xml and
        /// DateTime rules as the head, and totals the UTF-8 byte length of each piece.
        /// </summary>
        private string MakeContentFromFields()
        {
            string content = string.Empty;
            bool isHeadFlds = true;
            int ContentLength = 0;

            foreach (KeyValuePair<string, object> item in Items)
            {
                if (item.Key.ToLower() == "prefixendofhead")
                {
                    isHeadFlds = false;
                }
                else
                {
                    if (isHeadFlds)
                    {
                        continue;
                    }

                    FieldInfo thisField = this.GetType().GetField(item.Key);
                    object fieldValue = thisField.GetValue(this);
                    string ans = string.Empty;

                    if (item.Key.ToLower().StartsWith("prefix", StringComparison.OrdinalIgnoreCase))
                    {
                        if (fieldValue != null)
                        {
                            ans = fieldValue.ToString();
                            content += ans;
                        }
                    }
                    else
                    {
                        if (item.Key.EndsWith("Xml", StringComparison.OrdinalIgnoreCase))
                        {
                            string xtag = item.Key.Substring(0, item.Key.Length - 3);
                            if (fieldValue != null)
                            {
                                if (thisField.FieldType.Name == "DateTime")
                                    ans = "<" + xtag + ">" + ((DateTime)fieldValue).ToString("R") + "</" + xtag + ">";
                                else
                                    ans = "<" + xtag + ">" + fieldValue + "</" + xtag + ">";

                                // Encoding happens after tagging, so the angle brackets are
                                // encoded too, and the encoded length is what ContentLength
                                // counts.
                                if (isContentXmlUrlEncoded)
                                    ans = System.Net.WebUtility.UrlEncode(ans);

                                content += ans;
                            }
                        }
                        else
                        {
                            if (fieldValue != null)
                            {
                                if (thisField.FieldType.Name == "DateTime")
                                    ans = ((DateTime)fieldValue).ToString("R");
                                else
                                    ans += fieldValue;

                                content += ans;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(ans))
                        ContentLength += Encoding.UTF8.GetByteCount(ans);
                }
            }

            // The subclass must declare a public string field named ContentLength, which is set
            // only for a non-empty body; e.g. pieces "ab" and "<X>1</X>" give 2 + 8 = 10 and store
            // "10".
            if (ContentLength > 0)
            {
                FieldInfo thisField = this.GetType().GetField("ContentLength");
                thisField.SetValue(this, ContentLength.ToString());
            }

            return content;
        }

        // 組合後緣的資料段, Prefix會做為 '?' 的引符起始;  隨後則用 '&' 來區分 Key 名稱之間的不同.
        private string FromFieldsToHttpGet()
        {
            string buf = string.Empty, key = "?";

            foreach (KeyValuePair<string, object> item in Items)
            {
                FieldInfo thisField = this.GetType().GetField(item.Key);
                object fieldValue = thisField.GetValue(this);

                if (item.Key.ToLower().StartsWith("prefix", StringComparison.OrdinalIgnoreCase))
                {
                    if (fieldValue != null)
                        buf += fieldValue;
                }
                else
                {
                    if (fieldValue != null)
                    {
                        if (thisField.FieldType.Name == "DateTime")
                            buf = buf + key + item.Key + "=" + ((DateTime)fieldValue).ToString("R");
                        else
                            buf = buf + key + item.Key + "=" + fieldValue;

                        key = "&";
                    }
                }
            }

            return buf;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and splits at every CRLF CRLF for HtmlToDatagram to
        /// reassemble.
        /// </summary>
        private void FromPayloadToItems(byte[] value)
        {
            array = value;
            string web_stream = Encoding.UTF8.GetString(value);
            string[] web_line = web_stream.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
            HtmlToDatagram(web_line);
        }

        #region Do
        // 與前段 Reflection 字典作 Key, Value 配對
        private void HtmlToDatagram(string[] html)
        {
            // The first two recorded keys receive the head and the body, so the subclass needs at
            // least two fields whose types accept a string or null.
            IList<KeyValuePair<string, object>> hx = Items.ToList();

            FieldInfo thisField = this.GetType().GetField(hx[0].Key);
            FieldInfo thisProperty2 = this.GetType().GetField(hx[1].Key);

            // No blank line: the whole text goes to the second field and the first is cleared.
            if (html.Count() == 1)
            {
                thisProperty2.SetValue(this, html[0]);
                thisField.SetValue(this, null);
            }
            else if (html.Count() == 2 && string.IsNullOrEmpty(html[1]))
            {
                thisField.SetValue(this, html[0]);
                thisProperty2.SetValue(this, null);
            }
            else
            {
                // Otherwise the first part is the head and the rest is rejoined with the
                // separators the split removed, e.g. parts H, B1 and B2 give head H and body B1
                // CRLF CRLF B2.
                thisField.SetValue(this, html[0]);

                string strTemp = string.Empty;
                for (int idx = 1; idx < html.Length; idx++)
                    strTemp += (idx > 1 ? "\r\n\r\n" : string.Empty) + html[idx];
                thisProperty2.SetValue(this, strTemp);
            }
        }

        public override int Length
        {
            get
            {
                // Renders the payload twice, once for the null test and once for the count, so a
                // POST payload also refreshes its ContentLength field.
                if (this.Array == null) return 0;

                return this.Array.Length;
            }
        }

        /// <summary>
        /// Returns the same text that Array renders, without converting it to UTF-8 bytes.
        /// </summary>
        public override string ToString()
        {
            if (IsHttpGet)
                return this.FromFieldsToHttpGet();
            else
                return this.FromFieldsToHttpPost();
        }
        #endregion
    }
}
