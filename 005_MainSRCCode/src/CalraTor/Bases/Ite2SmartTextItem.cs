namespace CalraTor
{
	/// <summary>One text of Ite2SmartTexts, found by its Name (Ite2List).</summary>
	public class Ite2SmartTextItem
	{
		/// <summary>
		/// The key looked up among the items, with Text holding the content.
		/// </summary>
		public string Name;
		public string Text;
	}
}
