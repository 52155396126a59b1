/*
 * Declares the operations a worker performs on AbstractProtocol objects. They cover reading the
 * content length, checking TCP send state, building or updating a payload morphology from a raw
 * datagram, relaying between a current and an originating protocol, and ensuring buffers. A
 * settable tag object is also exposed.
 */
using CalraTor;

namespace BralaRia
{
    public interface IIte2Worker
    {
        int FindContentLength( AbstractProtocol obj );

        bool TcpPacketPrematured( AbstractProtocol obj );

        bool TcpSendResult( AbstractProtocol obj );

        AbstractPayloadMorphology UpdateEFWithDatagram( AbstractProtocol obj, byte[] datagram );

        AbstractPayloadMorphology CreateEFWithDatagram( AbstractProtocol obj, byte[] datagram );

        bool ResponseToClient( AbstractProtocol current, AbstractProtocol originator, SendToSmscSet sc );

        bool RequestFromClient( AbstractProtocol current, AbstractProtocol originator );

        bool EnsureBuffer( AbstractProtocol current );

        object TagObject { get; set; }
    }
}
