/*
 * Maps an integer custom service command to a ServiceCommand. CheckWorker runs an immediate check
 * and DeleteWorker deletes scheduled tasks; other values do nothing. It needs SchxTaskMain.Start
 * to have created DailyTask.
 */
using CalraTor;
using System;

namespace Arc2015
{
    public class SrvCustomCommand : SrvCustomCommandBase
    {
        public override void ExecuteCommand(int command)
        {
            switch ((ServiceCommand)command)
            {
                case ServiceCommand.CheckWorker:
                    SchxTaskMain.DailyTask.RunCheck(DateTime.Now);
                    break;

                case ServiceCommand.DeleteWorker:
                    SchxTaskMain.DailyTask.DeleteSchxTask();
                    break;
                default:
                    break;
            }
        }
    }
}
