using System.Xml.XPath;
using System.Xml.Serialization;


using CalraTor;

namespace ArcLib.Model2
{
	public enum ScheduleMode
	{
		Now,
		Day,
		Week,
		Month,
		Auto
	}
}
