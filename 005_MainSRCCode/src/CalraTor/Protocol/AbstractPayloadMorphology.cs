/*
 * Declares the byte image, text encoding and byte length that every payload form exposes.
 */
using System;
using System.Text;

namespace CalraTor
{
    public abstract class AbstractPayloadMorphology
    {
        public abstract Byte[] Array { get;set; }
        public abstract Encoding ZhtEncoding { get;set; }
        public abstract int Length { get; }
    }

}
