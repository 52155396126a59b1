/*
 * Collects bytes received into a fixed-size buffer into a growing payload array and finds protocol
 * delimiters, including ones that straddle the end of the payload and the start of the buffer.
 * Receiving code reads into Buffer, searches it with FindIndexOf, appends the chunk with
 * ConcatPayload, and later drops processed bytes from the front with RollUp. The protocol object
 * passed to the constructor is only stored and exposed through JProtocol.
 */
using System;

namespace CalraTor
{
    public abstract class AbstractDatagram : IDatagram
    {
        // received data buffer
        private byte[] buffer;
        /// <summary>
        /// Accumulated bytes not yet consumed; null means empty, and RollUp sets it back to null
        /// once everything is consumed.
        /// </summary>
        private byte[] payload;

        public AbstractPayloadMorphology SendingDatagram;
        public AbstractPayloadMorphology ReceivedDatagram;

        private AbstractProtocol jProtocol; //build which Protocol

        public AbstractDatagram(AbstractProtocol ptrl)
        {
            // use default buffer size as receiving buffer
            buffer = new byte[AbstractStateObject.DefaultBufferSize];
            jProtocol = ptrl;
        }

        /// <summary>
        /// The buffer size is the caller's packetLen instead of the default size.
        /// </summary>
        public AbstractDatagram(AbstractProtocol ptl, int packetLen)
        {
            jProtocol = ptl;
            buffer = new byte[packetLen];
        }

        public byte[] Buffer
        { get { return buffer; } }

        // body of data
        public byte[] Payload
        { get { return payload; } }

        /// <summary>
        /// Keeps the caller's array itself as the payload; a null or empty array is refused and
        /// leaves the payload unchanged.
        /// </summary>
        public bool AssignPayload(byte[] newBuff)
        {
            if (newBuff == null || newBuff.Length == 0) return false;
            payload = newBuff;
            return true;
        }

        /// <summary>
        /// Replaces rather than appends: the payload becomes a new copy of the first length bytes
        /// of oldBuff.
        /// </summary>
        public bool SubstractPayload(byte[] oldBuff, int length)
        {
            if (oldBuff == null || length == 0 || length > oldBuff.Length) return false;
            byte[] newBuff = new byte[length];
            for (int i = 0; i < length; i++)
                newBuff[i] = oldBuff[i];
            payload = newBuff;
            return true;
        }

        public virtual int IndexOfDelimiter(byte[] delimiter, int dataLen)
        {
            return FindIndexOf(delimiter, dataLen);
        }

        public AbstractProtocol JProtocol
        { get { return jProtocol; } }

        /// <summary>
        /// Appends buff[startIndex] through buff[startIndex + length - 1] after the existing
        /// payload, so a 3-byte payload plus length 4 gives a new 7-byte array. Length 0 changes
        /// nothing and returns true; a negative length or one above buff.Length returns false.
        /// </summary>
        public virtual bool ConcatPayload(byte[] buff, int startIndex, int length)
        {
            if (length == 0) return true;

            int oldBytesCount = 0;
            if (Payload != null) oldBytesCount = Payload.Length;
            if (length > -1 && length <= buff.Length)
            {
                byte[] newBuff = new byte[length + oldBytesCount];
                if (oldBytesCount > 0) Payload.CopyTo(newBuff, 0);
                for (int i = 0; i < length; i++)
                    newBuff[oldBytesCount + i] = buff[startIndex + i];
                payload = newBuff;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Slides a window the size of the delimiter over the data and returns the index of the
        /// delimiter's last byte, or -1 when none is found. With buffLen above zero the window is
        /// first seeded with up to delimiterLen - 1 bytes from the payload's tail. For delimiter 0D
        /// 0A, a payload ending in 0D and a buffer starting with 0A, the result is 0, an index into
        /// the buffer. With buffLen zero only the payload is searched and the index refers to the
        /// payload.
        /// </summary>
        public virtual int FindIndexOf(byte[] delimiter, int buffLen)
        {
            if (buffLen < 0) throw new Exception("Datagram.BytesRead is less than 0.");
            int delimiterLen = delimiter.Length;
            byte[] stickingOut = new byte[delimiterLen];
            int stickingOutLen = 0;
            int lookAt = 0;
            int match = 0;
            if (Payload != null)
            {
                stickingOutLen = payload.Length;
                lookAt = stickingOutLen - delimiterLen + 1;
                if (lookAt < 0 || buffLen==0) lookAt = 0;
                // match ends up counting how many payload bytes were copied into the window.
                for (int i = lookAt; i < stickingOutLen && match < delimiterLen - 1; i++, match++)
                    stickingOut[i - lookAt] = payload[i];
            }

            int top = 0;
            if (buffLen == 0)
            {
                top = 3;   // at least jump over first protocol status code 2bytes and delimiter 1byte
                for (; top < stickingOutLen; top++)
                {
                    stickingOut[delimiterLen - 1] = payload[top];
                    match = top;
                    for (int i = 0; i < delimiterLen; i++)
                    {
                        if (stickingOut[i] != delimiter[i]) match = -1;
                        if (i < delimiterLen - 1) stickingOut[i] = stickingOut[i + 1];
                    }
                    if (match > -1) return match;
                }
            }
            else
            {
                // Fills the remaining window slots from the start of the buffer; with no payload
                // this takes the first delimiterLen - 1 bytes, so the earliest possible result is
                // delimiterLen - 1.
                for (; match < delimiterLen - 1; match++) stickingOut[match] = buffer[top++];
                for (; top < buffLen; top++)
                {
                    #region start main body
                    stickingOut[delimiterLen - 1] = buffer[top];
                    match = top;
                    // Compares the window with the delimiter and, in the same pass, shifts it left
                    // by one to make room for the next byte.
                    for (int i = 0; i < delimiterLen; i++)
                    {
                        if (stickingOut[i] != delimiter[i]) match = -1;
                        if (i < delimiterLen - 1) stickingOut[i] = stickingOut[i + 1];
                    }
                    if (match > -1) return match;
                    #endregion start main body
                }
            }
            return -1;
        }

        /// <summary>
        /// Drops the first length bytes; for a 10-byte payload, RollUp(4) leaves a new 6-byte array
        /// holding the former bytes 4 to 9.
        /// </summary>
        public virtual bool RollUp(int length)
        {
            if (payload == null) return true;
            if (length == payload.Length)
            {
                payload = null;
            }
            else
            {   // cut and zip leftover
                byte[] newBuff = new byte[payload.Length - length];
                for (int i = length; i < Payload.Length; i++)
                    newBuff[i - length] = payload[i];
                payload = newBuff;
            }
            return true;
        }
    }
}
