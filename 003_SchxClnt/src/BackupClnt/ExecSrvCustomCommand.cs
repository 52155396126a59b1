/*
 * Accepts a custom service command number and takes no action on it.
 */
using CalraTor;

namespace BackupClnt
{
    public class ExecSrvCustomCommand : SrvCustomCommandBase
    {
        public override void ExecuteCommand(int command)
        {
        }
    }
}
