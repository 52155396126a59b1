/*
 * Runs one scheduler task command from the command line. It picks the SchxTimerClient method named
 * by the first argument and calls it on the task file named by the second. It prints the outcome
 * and maps it to an exit code: 2 for bad usage, 1 for a failed result or an exception, 0
 * otherwise.
 */
using System;
using BackupClnt;

namespace SchxClntExample
{
    /// <summary>
    /// Drives the scheduler's task files through SchxTimerClient:
    ///   SchxClntExample RunNow|Create|Update|Delete task.json
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: SchxClntExample RunNow|Create|Update|Delete <task.json>");
                // Exit code 2 marks wrong usage, kept apart from 1, which marks a command that ran
                // and failed.
                return 2;
            }
            try
            {
                var client = new SchxTimerClient(new NXCopyProc("NXCopy"));
                // Lower-casing makes the command match in any case, so "RunNow" and "runnow" both
                // work, while the echo below still prints args[0] as typed.
                string command = args[0].ToLower(), file = args[1];
                object result;
                if (command == "runnow") result = client.RunNow(file);
                else if (command == "create") result = client.Create(file);
                else if (command == "update") result = client.Update(file);
                else if (command == "delete") result = client.Delete(file);
                else
                {
                    Console.WriteLine("unknown command: " + args[0]);
                    return 2;
                }
                Console.WriteLine(args[0] + ": " + result);
                // Success is a non-empty string or boolean true: "ok" gives 0, true gives 0, false
                // gives 1 (it is not a string and not true), and null or an int gives 1.
                return string.IsNullOrEmpty(result as string) && !true.Equals(result) ? 1 : 0;
            }
            catch (Exception ex)
            {
                // Any exception, from building the client or from the command, ends with its
                // message and exit code 1.
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
