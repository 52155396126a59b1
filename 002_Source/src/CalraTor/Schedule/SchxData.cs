/*
 * Describes one scheduled task as XML or JSON: a ScheduleTask root holds a single Task element.
 * That element keeps its settings as attributes and its copy targets as repeated Group elements
 * with account details. Date and time values sit in DateTime properties that both serializers
 * skip, and the Str* string properties carry them as text, formatting on write and calling
 * DateTime.Parse on read. Constructors supply a TaskItem, a new Guid and the current time, and
 * deserialization then overwrites these with what the document holds. TaskItem and TargetItem both
 * override ToString with a line-per-property dump, and TargetItem masks passwords in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CalraTor
{
	/// <summary>
	/// タスク設定（SCH-X）
	/// </summary>
	[XmlRoot("ScheduleTask")]
	public class SchxData
	{
		/// <summary>
		/// タスク
		/// </summary>
		[XmlElement("Task")]
		public TaskItem TaskItem
		{
			get { return taskItem; }
			set { taskItem = value; }
		}
		private TaskItem taskItem;

		/// <summary>
		/// taskItem has no initializer, so every new SchxData gets a fresh TaskItem here. A
		/// document without a Task element therefore leaves this default in place instead of null.
		/// </summary>
		public SchxData()
		{
			if(taskItem==null)
				taskItem = new TaskItem();
		}
	}

	/// <summary>
	/// タスク設定
	/// </summary>
	[XmlRoot("Task")]
	public class TaskItem
	{
		private Guid pvId;
		private string taskname = string.Empty;
		private int interval = 0;
		private bool pvExcludeHolidays = false;
		/// <summary>
		/// Starting capacity only, not a size limit.
		/// </summary>
		private List<TargetItem> targetList = new List<TargetItem>(5);

		/// <summary>
		/// pvId is always empty at this point, so each new task gets a new Guid and the current
		/// local time. XmlSerializer and Json.NET run this constructor before assigning stored
		/// values, so an Id or ModifiedTime present in the document replaces these defaults.
		/// </summary>
		public TaskItem()
		{
			if(pvId == default(Guid))
			{
				pvId = Guid.NewGuid();
				this.ModifiedTime = DateTime.Now;
			}
		}

		#region プロパティ
		/// <summary>
		/// タスクID
		/// </summary>
		[XmlAttribute("Id")]
		public Guid Id
		{
			get { return pvId; }
			set { pvId = value; }
		}

		/// <summary>
		/// タスク名
		/// </summary>
		[Newtonsoft.Json.JsonProperty("Name")]
		[XmlAttribute("Name")]
		public string TaskName
		{
			get { return taskname; }
			set { taskname = value; }
		}

		/// <summary>
		/// StrModifiedTime writes this as yyyy/MM/dd HH:mm:ss and parses it back with the current
		/// culture's rules, so a null or unparsable attribute throws while loading.
		/// </summary>
		[XmlIgnore]		// XML読み込みは別メソッドStrModifiedTimeで行う
		[Newtonsoft.Json.JsonIgnore]
		public DateTime ModifiedTime { get; set; }

		/// <summary>
		/// 日付文字列
		/// </summary>
		// 最終更新日時
		[Newtonsoft.Json.JsonProperty("ModifiedTime")]
		[XmlAttribute("ModifiedTime")]
		public string StrModifiedTime { get { return ModifiedTime.ToString("yyyy/MM/dd HH:mm:ss"); } set { ModifiedTime = DateTime.Parse(value); } }

		/// <summary>
		/// StrStartDate keeps the time of day as well (yyyy/MM/dd HH:mm:ss), so a start of 08:30 on
		/// some day reloads as 08:30 on that day.
		/// </summary>
		[XmlIgnore]		// XML読み込みは別メソッドStrStartDateで行う
		[Newtonsoft.Json.JsonIgnore]
		public DateTime StartDate { get; set; }
		
		// 開始日
		[Newtonsoft.Json.JsonProperty("StartDate")]
		[XmlAttribute("StartDate")]
		public string StrStartDate { get { return StartDate.ToString("yyyy/MM/dd HH:mm:ss"); } set { StartDate = DateTime.Parse(value); } }

		/// <summary>
		/// Text form through StrEndDate uses the same date-and-time layout as StrStartDate.
		/// </summary>
		[XmlIgnore]		// XML読み込みは別メソッドStrEndDateで行う
		[Newtonsoft.Json.JsonIgnore]
		public DateTime EndDate { get; set; }
		
		// 終了日
		[Newtonsoft.Json.JsonProperty("EndDate")]
		[XmlAttribute("EndDate")]
		public string StrEndDate { get { return EndDate.ToString("yyyy/MM/dd HH:mm:ss"); } set { EndDate = DateTime.Parse(value); } }

		/// <summary>
		/// Null means no run time; the text form is stored under the name BackupAt.
		/// </summary>
		[XmlIgnore]		// XML読み込みは別メソッドStrRunAtで行う
		[Newtonsoft.Json.JsonIgnore]
		public DateTime? RunAt { get; set; }
		
		//実行時間
		[Newtonsoft.Json.JsonProperty("BackupAt")]
		[XmlAttribute("BackupAt")]
		public string StrRunAt
		{
			// Writes only HH:mm: 21:40:59 becomes "21:40", and the date and seconds are lost. Null
			// is returned when RunAt is unset, so the attribute is left out.
			get { return RunAt.HasValue ? RunAt.Value.ToString("HH:mm") : null; }
			set
			{
				// Empty or missing text maps to null. A value such as "21:40" parses to that time
				// on today's date.
				if( string.IsNullOrEmpty(value) == true )		RunAt = null;
				else											RunAt = DateTime.Parse(value);
			}
		}

		/// <summary>
		/// Plain flag kept as an attribute; nothing in this class sets or derives it.
		/// </summary>
		[XmlAttribute("TodayIsBetween")]
		public bool TodayIsBetween { get; set; }

		/// <summary>
		/// スケジュールモード
		/// </summary>
		[XmlAttribute("ScheduleMode")]
		public ScheduleMode ScheduleMode { get; set; }

		/// <summary>
		/// 繰り返し間隔
		/// </summary>
		[Newtonsoft.Json.JsonProperty("ScheduleInterval")]
		[XmlAttribute("ScheduleInterval")]
		public int SchInterval
		{
			get { return interval; }
			set { interval = value; }
		}

		/// <summary>
		/// Passed through as free text with no parsing or validation here.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("ScheduleParam")]
		[XmlAttribute("ScheduleParam")]
		public string SchParam { get; set; }

		/// <summary>
		/// 祝日除外フラグ
		/// </summary>
		[XmlAttribute("ExcludeHolidays")]
		public bool ExcludeHolidays
		{
			get { return pvExcludeHolidays; }
			set { pvExcludeHolidays = value; }
		}

		/// <summary>
		/// コピー対象
		/// </summary>
		[XmlElement("Group")]
		public List<TargetItem> TargetList
		{
			// Each target is written as a Group element straight under Task, with no wrapper
			// element.
			get { return targetList; }
			set { targetList = value; }
		}

		/// <summary>
		/// Comma-separated target Ids in list order, "" for an empty list; it is rebuilt on every
		/// read, never serialized, and needs a non-null TargetList.
		/// </summary>
		[XmlIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public string TargetListId { get { return string.Join(",", targetList.Select(o => o.Id.ToString()).ToArray()); } }
		
		[XmlAttribute("IsJoined")]
		public bool IsJoined { get; set; }
		#endregion

		/// <summary>
		/// インスタンス情報を文字列化
		/// </summary>
		/// <returns>インスタンス情報の文字列</returns>
		public override string ToString()
		{
			// Builds the dump from public properties by reflection in GetProperties order, CRLF
			// between entries and none before the first.
			string strret = string.Empty;
			string br = string.Empty;

			foreach( System.Reflection.PropertyInfo property in this.GetType().GetProperties() )
			{
				// 型がジェネリックまたはStrで始まるプロパティは除外
				if( property.PropertyType.ToString().StartsWith("System.Collections.Generic") == true || property.Name == "StrModifiedTime" || property.Name == "StrStartDate" || property.Name == "StrEndDate"
					|| property.Name == "StrRunAt" )
					continue;

				// Generic collections (TargetList) and the Str* mirrors were skipped just above,
				// so each value appears once.
				object value = property.GetValue(this);
				if(property.PropertyType == typeof(DateTime) && value != null)
				{
					// Only exact DateTime properties pass through here. RunAt, typed DateTime?,
					// prints in its default form, and null values print as empty text.
					value = DateTime.Parse(value.ToString()).ToString("yyyy/MM/dd HH:mm:ss");
				}

				strret += string.Format("{0}{1}:{2}", br, property.Name, value);
				br = "\r\n";
			}

			return strret;
		}
	}

	/// <summary>
	/// バックアップ対象グループ情報
	/// </summary>
	[XmlRoot("Group")]
	public class TargetItem
	{
		/// <summary>
		/// バックアップ対象ID(GroupListのID)
		/// </summary>
		[XmlElement("Id")]
		public Guid Id { get; set; }

		/// <summary>
		/// グループ名
		/// </summary>
		[XmlElement("Name")]
		public string Name { get; set; }

		/// <summary>
		/// モデル名
		/// </summary>
		[XmlElement("Model")]
		public string Model { get; set; }

		/// <summary>
		/// IPアドレス
		/// </summary>
		[XmlElement("IP")]
		public string IP { get; set; }

		/// <summary>
		/// バックアップ元（ドライブ形式）
		/// </summary>
		[XmlElement( "From" )]
		public string From { get; set; }

		/// <summary>
		/// バックアップ元（UNC）
		/// </summary>
		[XmlElement("UncFrom")]
		public string UncFrom { get; set; }

		/// <summary>
		/// バックアップ先(フルパス)
		/// </summary>
		[XmlElement("To")]
		public string To { get; set; }

		/// <summary>
		/// バックアップ先（UNC）
		/// </summary>
		[XmlElement("UncTo")]
		public string UncTo { get; set; }

		/// <summary>
		/// The backing fields start as false or empty strings; the auto-properties above start
		/// null, and XmlSerializer omits null elements.
		/// </summary>
		private bool pvRecursive = false;
		/// <summary>
		/// サブフォルダをバックアップ対象とするか / 不要
		/// </summary>
		[XmlElement( "Recursive" )]
		public bool Recursive {
			get { return pvRecursive; }
			set { pvRecursive = value; }
		}

		private string localAcc = string.Empty;
		/// <summary>
		/// ローカル環境の認証用アカウント
		/// </summary>
		[XmlElement( "LocalAcc" )]
		public string LocalAcc
		{
			get { return localAcc; }
			set { localAcc = value; }
		}

		/// <summary>
		/// ローカル環境の認証用パスワード
		/// </summary>
		public string LocalPwd { get; set; }

		/// <summary>
		/// LocalPwd above carries no XmlElement attribute, yet XmlSerializer still writes it, as an
		/// element named LocalPwd.
		/// </summary>
		private string pvUserName = string.Empty;
		/// <summary>
		/// 対象機器の認証用アカウント名
		/// </summary>
		[XmlElement( "UserName" )]
		public string UserName {
			get { return pvUserName; }
			set { pvUserName = value; }
		}

		private string pvPassword = string.Empty;
		/// <summary>
		/// 対象機器の認証用パスワード
		/// </summary>
		[XmlElement( "Password")]
		public string Password {
			get { return pvPassword; }
			set { pvPassword = value; }
		}

		/// <summary>
		/// インスタンス情報を文字列化
		/// </summary>
		/// <returns>インスタンス情報の文字列</returns>
		public override string ToString()
		{
			string strret = string.Empty;
			string br = string.Empty;

			foreach( System.Reflection.PropertyInfo property in this.GetType().GetProperties() )
			{
				// Password and LocalPwd are replaced by "****" regardless of content; other
				// properties print their value, nulls as nothing.
				strret += string.Format("{0}{1}:{2}", br, property.Name, property.Name == "Password" || property.Name == "LocalPwd" ? "****" : property.GetValue(this));
				br = "\r\n";
			}

			return strret;
		}
	}
}
