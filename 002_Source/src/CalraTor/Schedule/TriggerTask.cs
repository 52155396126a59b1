/*
 * Wraps one trigger for XML: a TriggerTask root whose Item element has an Id attribute. The item
 * is created up front, so a document without Item still yields a TriggerItem whose Id is the empty
 * Guid.
 */
using System;
using System.Xml.Serialization;

namespace CalraTor
{
	/// <summary>
	/// トリガータスク設定（Trigger）
	/// </summary>
	[XmlRoot("TriggerTask")]
	public class TriggerTask
	{
		/// <summary>
		/// タスク
		/// </summary>
		[XmlElement("Item")]
		public TriggerItem TaskItem
		{
			get { return pvTaskItem; }
			set { pvTaskItem = value; }
		}
		private TriggerItem pvTaskItem = new TriggerItem();
	}

	/// <summary>
	/// タスク設定
	/// </summary>
	[XmlRoot("Item")]
	public class TriggerItem
	{
		/// <summary>
		/// タスクID
		/// </summary>
		[XmlAttribute("Id")]
		public Guid Id { get; set; }

		/// <summary>
		/// インスタンス情報を文字列化
		/// </summary>
		/// <returns>インスタンス情報の文字列</returns>
		public override string ToString()
		{
			string strret = string.Empty;
			string br = string.Empty;

			foreach(System.Reflection.PropertyInfo property in this.GetType().GetProperties())
			{
				// Id is the only public property, so the result is a single line: "Id:" followed
				// by the Guid.
				strret += string.Format("{0}{1}:{2}", br, property.Name, property.GetValue(this));
				br = "\r\n";
			}

			return strret;
		}
	}
}
