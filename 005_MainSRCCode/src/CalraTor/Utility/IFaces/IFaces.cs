using System.Collections.Generic;
using System.Linq;

namespace CalraTor
{
	public interface IProtocol { }

	public interface IStateObject { }

	public interface IDatagram { }

	public interface IEFTransformer { }

	public interface IFmsController { }

	/// <summary>
	/// Releases a protocol, its datagram and its children when a connection is given up (TcpHelper.JkyConnecting).
	/// </summary>
	public static class ProtocolDisposing
	{
		public static void Dispose(this AbstractProtocol ptrl)
		{
			if (ptrl == null) return;
			// The socket is closed before the targets are cleared.
			if (ptrl.JSto != null && ptrl.JSto.WorkSocket != null) ptrl.JSto.WorkSocket.Close();
			ptrl.ClearTargets();
		}

		public static void Dispose(this AbstractDatagram datagram)
		{
			if (datagram != null && datagram.Payload != null) datagram.RollUp(datagram.Payload.Length);
		}

		public static void Dispose(this IList<AbstractProtocol> protocols)
		{
			if (protocols == null) return;
			// Works on a copy so that disposing an entry that changes the list cannot break the
			// loop. Null entries are skipped by the null check in Dispose.
			foreach (AbstractProtocol p in protocols.ToArray()) p.Dispose();
			protocols.Clear();
		}
	}
}
