// The example host: does the agent's part for one task file. It loads the task, hands it to the
// module once or for several polls of the same request, and prints each response.
using System;
using System.Collections;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.GenericWMIModule;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Example TASKFILE [POLLS [SECONDS]]
        /// </summary>
        public static int Main(string[] args)
        {
            // With no task file given, prints the usage line and returns 2 before anything is
            // loaded.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example TASKFILE [POLLS [SECONDS]]");
                return 2;
            }
            // POLLS defaults to 1 and SECONDS to 0; text that is not a number makes
            // Convert.ToInt32 throw. A POLLS of 0 or less runs no scan.
            int polls = args.Length > 1 ? Convert.ToInt32(args[1]) : 1;
            int seconds = args.Length > 2 ? Convert.ToInt32(args[2]) : 0;

            Hashtable parameters = new MatrixParser().LoadTaskParamsFromFile(args[0]);
            int taskId = 0;
            if (parameters[Keys.TASK_ID] != null)
            {
                taskId = Convert.ToInt32(parameters[Keys.TASK_ID]);
                // Stores the id back as an int so the parameters and the request hold the same
                // number; with no TASK_ID the request's id is 0.
                parameters[Keys.TASK_ID] = taskId;
            }
            // The same request goes to every poll, so anything the module sets on it, such as its
            // first-scan flag, carries over to the next poll.
            DTORequest request = new DTORequest(taskId, parameters);

            WMI module = new WMI();
            for (int poll = 1; poll <= polls; poll++)
            {
                // Sleeps only between polls; 3 polls at 5 seconds wait 10 seconds in all.
                if (poll > 1)
                {
                    Thread.Sleep(seconds * 1000);
                }
                DTOResponse response = module.Execute(request);
                Console.WriteLine("Poll {0}:", poll);
                // An error response has an empty Data array, so only its message prints.
                if (response.Message != null)
                {
                    Console.WriteLine("  {0}", response.Message);
                }
                foreach (T_Data data in response.Data)
                {
                    Console.WriteLine("  TaskID = {0}, LocalScanTime = {1}", data.TaskID, data.LocalScanTime);
                    foreach (T_Cooked cooked in data.Cooked)
                    {
                        Console.WriteLine("    {0} = {1}", cooked.ScanDetail, cooked.CookedData);
                    }
                }
            }
            // Returns 0 even when a response held an error message.
            return 0;
        }
    }
}
