/*
 * Builds the tests' inputs and reads their outputs. On first use it makes a temporary host folder,
 * points WMI_HOSTS_DIR at it and writes the default host file winsrv1.json there. Task text is
 * built from short matrix and scan-detail strings, written to a task file, parsed into a
 * DTORequest and run through WMI.Execute. Each response is then reduced to "ScanDetail=CookedData"
 * strings or to its error code. Every helper shares the one folder, so a test that calls Host
 * rewrites what later runs against that host name will read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.module.GenericWMIModule;
using Xunit;

// The WMI stand-in's host folder and the agent credentials are process-wide settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WMIModule.Tests
{
    /// <summary>
    /// Host files, task files and requests built the way the example host builds them.
    /// </summary>
    internal static class Fixture
    {
        /// <summary>
        /// Host "winsrv1": three services, the operating system, and a thermal zone in root\wmi.
        /// </summary>
        public const string Services = """
            {"namespaces": {
              "root\\cimv2": {
                "Win32_Service": [
                  {"Name": "Spooler", "State": "Running", "StartMode": "Auto", "Started": true, "ProcessId": {"UInt32": 1234},
                   "PathName": "C:\\Windows\\spoolsv.exe", "Description": "Prints \"pages\""},
                  {"Name": "W32Time", "State": "Running", "StartMode": "Manual", "Started": true, "ProcessId": {"UInt32": 880},
                   "PathName": "C:\\Windows\\svchost.exe", "Description": "Syncs \"time\" at C:\\Time"},
                  {"Name": "Fax", "State": "Stopped", "StartMode": "Disabled", "Started": false, "ProcessId": {"UInt32": 0},
                   "PathName": "C:\\Windows\\fxssvc.exe"}
                ],
                "Win32_QuickFixEngineering": [
                  {"HotFixID": "KB1", "Description": "Security Update for Windows"},
                  {"HotFixID": "KB2", "Description": "Office Add-in"},
                  {"HotFixID": "KB3", "Description": "Hotfix for Microsoft .NET"}
                ],
                "Win32_OperatingSystem": [
                  {"InstallDate": {"DateTime": "20260101120000.000000+000"}, "FreeMemory": 2048.5, "OSArchitecture": "64-bit"}
                ]
              },
              "root\\wmi": {"MSAcpi_ThermalZoneTemperature": [{"InstanceName": "TZ0", "CurrentTemperature": {"UInt32": 3010}}]}
            }}
            """;

        /// <summary>
        /// Every helper that writes a task or host file reads Folder before WMI runs, so the
        /// variable and the default host file are always in place by then.
        /// </summary>
        public static readonly string Folder = CreateFolder();

        private static string CreateFolder()
        {
            // A new Guid-named folder for each test process, so files from earlier runs are never
            // read.
            string folder = Path.Combine(Path.GetTempPath(), "wmimodule-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The variable is set for the whole process, and it is set before winsrv1.json is
            // written.
            Environment.SetEnvironmentVariable("WMI_HOSTS_DIR", folder);
            File.WriteAllText(Path.Combine(folder, "winsrv1.json"), Services);
            return folder;
        }

        /// <summary>
        /// Writes or overwrites name.json. Job10 uses this to change a counter between two polls of
        /// the same host.
        /// </summary>
        public static void Host(string name, string json)
        {
            File.WriteAllText(Path.Combine(Folder, name + ".json"), json);
        }

        /// <summary>
        /// One matrix's keys. className is "Class" (in root\cimv2), "namespace:Class", or REGISTRY;
        /// variables are "Property=VarName" pairs joined by commas; each constraint is
        /// "Para|Value[|Type[|PaddingType]]"; comparings are the approved values.
        /// </summary>
        public static string Matrix(int index, string className, string processing, string variables,
            string[] constraints = null, string[] comparings = null, string extra = "")
        {
            // Picks the namespace and the class. "REGISTRY" gives root\default and StdRegProv.
            // "root\wmi:MSAcpi_ThermalZoneTemperature" is split at the colon into ["root\wmi",
            // "MSAcpi_ThermalZoneTemperature"]. A plain name goes to root\cimv2.
            string[] place = className == "REGISTRY" ? new[] { "root\\default", "StdRegProv" }
                : className.Contains(':') ? className.Split(':') : new[] { "root\\cimv2", className };
            string m = "Matrix." + index + ".";
            StringBuilder text = new StringBuilder();
            text.AppendLine(m + "NameSpace = " + place[0]);
            text.AppendLine(m + "WMIClassName = " + place[1]);
            text.AppendLine(m + "ImpMethod = " + (className == "REGISTRY" ? "REGISTRY" : "QUERY"));
            text.AppendLine(m + "ProcessingType = " + processing);
            // For example, "State=st,StartMode=sm" gives VarSize = 2, then Var.0.Property = State,
            // Var.0.VarName = st, and so on. A pair with no '=' throws at [1].
            string[] vars = variables.Split(',');
            text.AppendLine(m + "VarSize = " + vars.Length);
            for (int i = 0; i < vars.Length; i++)
            {
                text.AppendLine(m + "Var." + i + ".Property = " + vars[i].Split('=')[0]);
                text.AppendLine(m + "Var." + i + ".VarName = " + vars[i].Split('=')[1]);
            }
            constraints = constraints ?? new string[0];
            text.AppendLine(m + "ConstraintSize = " + constraints.Length);
            string[] keys = { "Para", "Value", "Type", "PaddingType" };
            for (int i = 0; i < constraints.Length; i++)
            {
                // The parts map in order onto Para, Value, Type and PaddingType. A missing
                // trailing part writes no key. An empty part, as in "Name|Spooler||DoubleQuote",
                // writes "Type = " with an empty value. More than four parts throw, and a value
                // can't contain '|'.
                string[] parts = constraints[i].Split('|');
                for (int k = 0; k < parts.Length; k++)
                {
                    text.AppendLine(m + "Constraint." + i + "." + keys[k] + " = " + parts[k]);
                }
            }
            comparings = comparings ?? new string[0];
            text.AppendLine(m + "ComparingSize = " + comparings.Length);
            for (int i = 0; i < comparings.Length; i++)
            {
                text.AppendLine(m + "Comparing." + i + " = " + comparings[i]);
            }
            // Extra text is appended exactly as given, so the caller must end it with a newline.
            return text.Append(extra).ToString();
        }

        /// <summary>
        /// A whole task: the header, the matrices, and scan details "Name|Recipe|Type".
        /// </summary>
        public static string Task(string host, string[] matrices, params string[] details)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("TargetURI = " + host);
            // The id is always 7. Job01 checks it, and Job12 removes exactly this line to test a
            // missing id.
            text.AppendLine("TaskID = 7");
            text.AppendLine("Matrix.MatrixSize = " + matrices.Length);
            // Matrices are appended in array order. Each one's index must already match its
            // position, because MatrixSize only counts them.
            text.Append(string.Concat(matrices));
            text.AppendLine("Scandetail.Size = " + details.Length);
            for (int i = 0; i < details.Length; i++)
            {
                string[] parts = details[i].Split('|');
                text.AppendLine("Scandetail." + i + ".Name = " + parts[0]);
                text.AppendLine("Scandetail." + i + ".Recipe = " + parts[1]);
                text.AppendLine("Scandetail." + i + ".Type = " + parts[2]);
            }
            return text.ToString();
        }

        public static string TaskFile(string task)
        {
            // Each task file gets a unique name in the shared folder and is not deleted
            // afterwards.
            string file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, task);
            return file;
        }

        /// <summary>
        /// As the example host does: the task file's parameters with the task id as an int.
        /// </summary>
        public static DTORequest Request(string task)
        {
            // The task file's values come back in a Hashtable. Only the task id is converted, to
            // an int, which is written back under the same key.
            Hashtable parameters = new MatrixParser().LoadTaskParamsFromFile(TaskFile(task));
            int taskId = 0;
            // With no TaskID line, the id stays 0 and the key stays absent. Job12 expects that
            // case to answer 102.
            if (parameters[Keys.TASK_ID] != null)
            {
                taskId = Convert.ToInt32(parameters[Keys.TASK_ID]);
                parameters[Keys.TASK_ID] = taskId;
            }
            return new DTORequest(taskId, parameters);
        }

        public static DTOResponse Run(string task)
        {
            // Makes a new WMI for every call. Job10 keeps one instance and one request across its
            // two polls instead.
            return new WMI().Execute(Request(task));
        }

        /// <summary>
        /// "ScanDetail=CookedData" of every data node, node by node.
        /// </summary>
        public static List<string> Cooked(DTOResponse response)
        {
            // On an error, the response's message becomes the assertion text, so a failing test
            // shows why the module refused.
            Assert.True(response.Message == null, response.Message);
            return response.Data.SelectMany(data => data.Cooked).Select(c => c.ScanDetail + "=" + c.CookedData).ToList();
        }

        /// <summary>
        /// The response's error code: the first word of its message.
        /// </summary>
        public static string Code(DTOResponse response)
        {
            Assert.NotNull(response.Message);
            // A message such as "102 ..." gives "102". A message with no space comes back whole.
            return response.Message.Split(' ')[0];
        }
    }
}
