/*
 * Wraps 16- and 32-bit unsigned integers in a fixed-length byte buffer kept in BitConverter's host
 * order. Array reads and writes that buffer reversed, so on a little-endian host Array carries the
 * value most significant byte first. Implicit conversions let plain numbers and these wrappers be
 * assigned to each other. The payload classes serialize fields of these types through Array.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CalraTor
{
    public class ushortReverse : AbstractNumericReverse
    {
        public ushortReverse()
            : base(2)
        {
        }

        public UInt16 Value
        {
            get
            {
                return BitConverter.ToUInt16(dataArray, 0);
            }
            set
            {
                // Replaces the buffer with host-order bytes; e.g. 0x1234 on a little-endian host
                // stores {0x34, 0x12}, which Array returns as {0x12, 0x34}.
                dataArray = BitConverter.GetBytes(value);
            }
        }

        public static implicit operator ushortReverse(UInt16 value)
        {
            ushortReverse o = new ushortReverse();
            o.Value = value;
            return o;
        }
        public static implicit operator UInt16(ushortReverse value)
        {
            return value.Value;
        }
        /// <summary>
        /// In the default unchecked context a signed value keeps its bit pattern, so -1 becomes
        /// 0xFFFF and converts back to -1.
        /// </summary>
        public static implicit operator ushortReverse(Int16 value)
        {
            ushortReverse o = new ushortReverse();
            o.Value = (ushort)value;
            return o;
        }
        public static implicit operator Int16(ushortReverse value)
        {
            return (Int16)value.Value;
        }
    }

    public class uint32Reverse : AbstractNumericReverse
    {
        public uint32Reverse()
            : base(4)
        {
        }

        public UInt32 Value
        {
            get
            {
                return BitConverter.ToUInt32(dataArray, 0);
            }
            set
            {
                dataArray = BitConverter.GetBytes(value);
            }
        }

        public static implicit operator uint32Reverse(UInt32 value)
        {
            uint32Reverse o = new uint32Reverse();
            o.Value = value;
            return o;
        }
        public static implicit operator UInt32(uint32Reverse value)
        {
            return value.Value;
        }
        public static implicit operator uint32Reverse(Int32 value)
        {
            uint32Reverse o = new uint32Reverse();
            o.Value = (uint)value;
            return o;
        }
        public static implicit operator Int32(uint32Reverse value)
        {
            return (Int32)value.Value;
        }
    }

    public class AbstractNumericReverse
    {
        private int arrayLen = 0;
        protected Byte[] dataArray = null;

        /// <summary>
        /// len fixes the byte width that both Array accessors copy and reverse.
        /// </summary>
        public AbstractNumericReverse(int len)
        {
            arrayLen = len;
            dataArray = new byte[arrayLen];
        }

        public int Length
        {
            get
            {
                return arrayLen;
            }
        }
        public Byte[] Array
        {
            get
            {
                // Copies before reversing so the stored host-order buffer is left as it was.
                Byte[] reversed = new byte[arrayLen];
                dataArray.CopyTo(reversed, 0);
                System.Array.Reverse(reversed);
                return reversed;
            }
            set
            {
                // value must be no longer than Length, or CopyTo throws; a shorter one is
                // zero-filled after its bytes before the whole buffer is reversed.
                Byte[] reversed = new byte[arrayLen];
                value.CopyTo(reversed, 0);
                System.Array.Reverse(reversed);
                dataArray = reversed;
            }
        }

        /// <summary>
        /// Returns the id as eight hex digits; an id above 0x80000000 keeps bit 31 but is masked to
        /// its low 28 bits, e.g. 0x90000001 becomes 0x00000001 and is printed as 0x80000001.
        /// </summary>
        public static string CmdName(UInt32 id)
        {
            bool isResp = false;
            string name = "Unknown";

            if (id > 0x80000000)
            {
                isResp = true;
                id &= 0x0fffffff;
            }


            if (isResp)
            {
                id |= 0x80000000;
                name += "_resp";
            }

            return string.Format("0x{0, 8:X8}", id);
        }

        public override string ToString()
        {
            // Two-byte instances print as unsigned, every other width as a signed 32-bit value.
            return arrayLen == 2 ? BitConverter.ToUInt16(dataArray, 0).ToString() : BitConverter.ToInt32(dataArray, 0).ToString();
        }
    }
}
