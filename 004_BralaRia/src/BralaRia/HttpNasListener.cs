/*
 * A client-side HTTP listener. Because FromServer is false, each received payload goes to the
 * worker's CreateEFWithDatagram, and the completion handlers never call UpdateEFWithDatagram.
 * ProtocolFactory builds a fresh listener on each call and gives it a worker from workerFactory,
 * which must be set on the instance that calls it.
 */
using System;
using CalraTor;

namespace BralaRia
{
    public class HttpNasListener : AbstractHttpListener
    {
        #region constructor
        public HttpNasListener()
            : base()
        {
            JDatagram.SendingDatagram = null;
            JDatagram.ReceivedDatagram = null;
        }
        #endregion constructor

        public override bool FromServer
        {
            get { return false; }
        }

        public Func<AbstractProtocol, IIte2Worker> workerFactory;

        public override AbstractProtocol ProtocolFactory()
        {
            HttpNasListener handler = new HttpNasListener();

            JSto.log("have been called.");
            handler.worker = workerFactory(handler);

            return handler;
        }


        public override AbstractPayloadMorphology CreateEFWithDatagram(byte[] datagram)
        {
            return worker.CreateEFWithDatagram(this, datagram);
        }

        public override AbstractPayloadMorphology UpdateEFWithDatagram(byte[] datagram)
        {
            JSto.logError("Not implemented!!");
            // Logs and throws NotSupportedException, because this client-side listener only
            // creates, never updates.
            throw new NotSupportedException();
        }

        public override bool EnsureBuffer()
        {
            return worker.EnsureBuffer(this);
        }

    }
}
