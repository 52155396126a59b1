/*
 * Names five schedule modes: Now, Day, Week, Month and Auto.
 */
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
