using System.Collections.Generic;
using System;

using System.Configuration;		// ConfigurationManager, needed by System.Configuration.dll
using System.Net.Sockets;
using System.Windows.Forms;

namespace CalraTor
{
	/// <summary>
	/// Ite2SmartTexts keeps many languages are fit to lorsatia.4 and earlier.
	/// </summary>
	public static class Ite2SmartTexts
	{
		/// <summary>
		/// Randomizer is not thread-safe, so every draw takes locker; the result ranges from 0 to
		/// 999.
		/// </summary>
		public static int StandoutCode { get {
				lock (locker) {
					return Randomizer.Next(1000);
				}}
		}

		public static List<Ite2SmartTextItem> Texts = new List<Ite2SmartTextItem>(100);

		public static object locker = new Object();
		private static Random Randomizer = new Random((int) DateTime.Now.Ticks);
	}	// end of Ite2SmartTexts
}	// end of namespace
