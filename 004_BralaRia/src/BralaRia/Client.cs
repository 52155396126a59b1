/*
 * Two HTTP payload types that convert between text and bytes with UTF-8. RequestPacket splits an
 * incoming message into head and body at the first blank line and joins them again when read.
 * ResponsePacket builds an outgoing form-encoded POST whose xml field carries a submit request
 * with a Base64, URL-encoded message. When its Array is set, it parses the body's key=value pairs
 * into its own public fields. Both list their public properties in ToString.
 */
using System;
using System.Text;
using System.Reflection;
using CalraTor;

namespace BralaRia
{
    public class RequestPacket : AbstractPayloadMorphology
    {
        public override byte[] Array
        {
            get
            {
                // With no head there is nothing to send, so null is returned; an empty body gives
                // just the head bytes.
                if (String.IsNullOrEmpty(Head))
                    return null;
                else if (String.IsNullOrEmpty(body))
                    return Encoding.UTF8.GetBytes(Head);
                else
                    return Encoding.UTF8.GetBytes(Head + Body);
            }
            set
            {
                String valStr = Encoding.UTF8.GetString(value);

                // Splits at the first blank line only, so blank lines inside the body stay in it.
                // The separator is put back on the head so that reading Array returns the same
                // header text. Example: a request line, a Host line, a blank line and x=1 give a
                // head ending in two CRLF pairs and a body of x=1.
                var headAndBody = valStr.Split(new[] { "\r\n\r\n" }, 2,
                                                StringSplitOptions.RemoveEmptyEntries);
                body = String.Empty;
                if (headAndBody.Length > 1)
                    body = headAndBody[1];

                head = headAndBody[0] + "\r\n\r\n";
            }
        }

        public override int Length
        {
            // Always 0, whatever the content.
            get { return 0; }
        }


        private string head = string.Empty;
        private string body = string.Empty;
        public string Head
        {
            get { return head;}
            set { head = value; }
        }
        public string Body
        {
            get { return body; }
            set { body = value; }
        }

        /// <summary>
        /// Always UTF-8; assignments are ignored.
        /// </summary>
        public override Encoding ZhtEncoding
        {
            get
            {
                return Encoding.UTF8;
            }
            set
            {
            }
        }

        /// <summary>
        /// Uses reflection to list every public property except Array as Name : value, with lines
        /// joined by CRLF.
        /// </summary>
        public override string ToString()
        {
            string retVal = string.Empty;
            string padding = string.Empty;

            foreach (PropertyInfo propInfo in this.GetType().GetProperties())
            {
                if (propInfo.Name == "Array")
                    continue;

                retVal += padding + propInfo.Name + " : " + propInfo.GetValue(this);
                padding = "\r\n";
            }
            return retVal;
        }
    }







    public class ResponsePacket : AbstractPayloadMorphology
    {
        public const string WebApiURLPage = "/mpushapi/smssubmit";
        /// <summary>
        /// Static and shared by all instances. They must be set before Array is read, because the
        /// Host header is built from them at that time.
        /// </summary>
        public static string WebApiIp;
        public static int WebApiPort;
        public string targetNo = string.Empty;
        public int ServedPktId = 0;
        public int totPackets = 0;
        private string headStr0 = 
            "POST " + WebApiURLPage + " HTTP/1.1\r\n" +
            "Content-Type: application/x-www-form-urlencoded\r\n";
        private string headStr1
        {
            get
            {
                return "Host: " + WebApiIp + ":" + WebApiPort + "\r\n";
            }
        } 

        private string bodyStr0 = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SmsSubmitReq>";
        private string bodyStr1 = "<SysId>YOUR_SYS_ID</SysId>";
        private string bodyStr2 = "<SrcAddress>01234600001120000000</SrcAddress>";
        private string bodyStr3
        {
            get
            {
                return "<DestAddress>" + targetNo + "</DestAddress>";
            }
        }
        private string bodyStr4 = "<DrFlag>true</DrFlag>" +
                                  "<ExpiryMinutes>11</ExpiryMinutes>" +
                                  "<FlashFlag>false</FlashFlag>" ;
        private string bodyTail = "<FirstFailFlag>false</FirstFailFlag>" +
                                  "<LongSmsFlag>true</LongSmsFlag></SmsSubmitReq>";

        /// <summary>
        /// Rebuilt on each read with the current time and both packet counters padded to six
        /// digits; for example, ServedPktId 7 and totPackets 120 give 000007/000120.
        /// </summary>
        private string message
        {
            get
            {
                return "*測試" + DateTime.Now.ToString() + "簡訊平台，(堃、栢、强、劵、滙、悦)" +
                        ServedPktId.ToString().PadLeft(6, '0') + "/" + totPackets.ToString().PadLeft(6, '0') +
                        "筆. 20個threads。";
            }
        }

        private string head = string.Empty;
        private string body = string.Empty;
        private int len = 0;
        public string Head
        {
            get { return head; }
        }
        public string Body
        {
            get { return body; }
        }


        /// <summary>
        /// The message is UTF-8 encoded, then Base64, then URL-encoded, because Base64 output can
        /// contain +, / and =, which a form-encoded body would otherwise misread.
        /// </summary>
        public string Base64Message
        {
            get
            {
                string b64Message = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));

                return System.Web.HttpUtility.UrlEncode(b64Message);
            }
        }

        public override byte[] Array
        {
            // Each read rebuilds the body and head, so the message time changes from one read to
            // the next. Content-Length counts the UTF-8 bytes of the body, not its characters,
            // because the message holds multibyte text.
            get
            {
                // Currently only packetOut to Http port is allowed .
                body = "xml=" + bodyStr0 + bodyStr1 + bodyStr2 +
                                 bodyStr3 + bodyStr4 + "<SmsBody>" + Base64Message + "</SmsBody>" +
                                 bodyTail;


                int numBytesInBody = Encoding.UTF8.GetByteCount(body);
                head = headStr0 + headStr1;
                head += "Content-Length: " + numBytesInBody + "\r\n\r\n";
                
                string fullPkt = head + body;

                return Encoding.UTF8.GetBytes(fullPkt);
            }
            set
            {
                String valStr = Encoding.UTF8.GetString(value);

                // Unlike in RequestPacket, this split has no limit, so only the text between the
                // first and second blank line becomes the body.
                var headAndBody = valStr.Split(new[] { "\r\n\r\n" },
                                                StringSplitOptions.RemoveEmptyEntries);
                body = string.Empty;
                if (headAndBody.Length > 1)
                {
                    body = headAndBody[1];

                    // Each key=value pair sets the public field with that name through reflection;
                    // an empty value sets the field to null, and a pair without = is skipped.
                    var keyvalArr = body.Split(new char[] { '&' });

                    foreach (string keyval in keyvalArr)
                    {
                        var kvPair = keyval.Split(new char[] { '=' });
                        if (kvPair.Length > 1)
                        {
                            var field = this.GetType().GetField(kvPair[0]);
                            if (String.IsNullOrEmpty(kvPair[1]))
                                field.SetValue(this, null);
                            else
                                field.SetValue(this, kvPair[1]);
                        }
                    }
                }
                head = headAndBody[0] + "\r\n\r\n";
            }
        }
        public override int Length
        {
            get { return len; }
        }
        public override Encoding ZhtEncoding
        {
            get
            {
                return Encoding.UTF8;
            }
            set
            {
            }
        }

        public override string ToString()
        {
            string retVal = string.Empty;
            string padding = string.Empty;

            foreach (PropertyInfo propInfo in this.GetType().GetProperties())
            {
                if (propInfo.Name == "Array")
                    continue;

                retVal += padding + propInfo.Name + " : " + propInfo.GetValue(this);
                padding = "\r\n";
            }
            return retVal;
        }
    }
}
