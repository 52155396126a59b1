using CalraTor;
using System;

namespace Arc2015
{
    public class SrvCustomCommand : SrvCustomCommandBase
    {
        public override void ExecuteCommand(int command)
        {
            switch (command)
            {
                case 128:
                    SchxTaskMain.DailyTask.RunCheck(DateTime.Now);
                    break;

                case 129:
                    SchxTaskMain.DailyTask.DeleteSchxTask();
                    break;
                default:
                    break;
            }
        }
    }
}
