/*
 * Runs the module end to end, as the agent does. Each test builds a task against a host file
 * through Fixture, runs it, and checks either the cooked values or the error code. Together the
 * tests cover the processing types, constraint joining and padding, and several namespaces. They
 * also cover the recipe kinds (plain $ values, lists, comparisons, booleans, timestamps, postfix
 * math, ^ deltas and @ averages between polls), the error codes, the matrix entry points taking a
 * host name, and the dump round trip. Expected numbers are worked out from the three services, the
 * operating system and the thermal zone in Fixture.Services.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.GenericWMIModule;
using dradaria.agent.module.GenericWMIModule.GenericMatrix;
using Xunit;

namespace WMIModule.Tests
{
    /// <summary>
    /// One test for each job of the module, through WMI.Execute as the agent calls it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Job01_ValueMatrixWithStringRecipes()
        {
            // The constraint picks Spooler by its quoted name. The VALUE matrix then fills st and
            // sm from that one instance, and each $ recipe reports its variable under its own
            // scan-detail name.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[] { Fixture.Matrix(0, "Win32_Service", "VALUE", "State=st,StartMode=sm", new[] { "Name|Spooler||DoubleQuote" }) },
                "SpoolerState|$st|STRING", "SpoolerStart|$sm|STRING"));

            // Recipes that are not per-row give a single data node that holds every cooked value.
            T_Data data = Assert.Single(response.Data);
            Assert.Equal(7, data.TaskID);
            Assert.False(string.IsNullOrEmpty(data.LocalScanTime));
            Assert.Equal(new[] { "SpoolerState=Running", "SpoolerStart=Auto" }, Fixture.Cooked(response));
        }

        [Fact]
        public void Job02_CountMatrix()
        {
            // Spooler and W32Time are Running, giving 2. No service is Paused, so a COUNT that
            // matches nothing answers 0, not an error.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[]
                {
                    Fixture.Matrix(0, "Win32_Service", "COUNT", "Name=running", new[] { "State|Running||DoubleQuote" }),
                    Fixture.Matrix(1, "Win32_Service", "COUNT", "Name=paused", new[] { "State|Paused||DoubleQuote" })
                },
                "Running|$running|INT64", "Paused|$paused|INT64"));

            Assert.Equal(new[] { "Running=2", "Paused=0" }, Fixture.Cooked(response));
        }

        [Fact]
        public void Job03_SumMatrix()
        {
            // SUM of ProcessId adds 1234 + 880 + 0 = 2114.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[] { Fixture.Matrix(0, "Win32_Service", "SUM", "ProcessId=pids") }, "Pids|$pids|INT64"));
            Assert.Equal(new[] { "Pids=2114" }, Fixture.Cooked(response));

            // A single real value sums to itself, so FLOAT gives 2048.5.
            DTOResponse real = Fixture.Run(Fixture.Task("winsrv1",
                new[] { Fixture.Matrix(0, "Win32_OperatingSystem", "SUM", "FreeMemory=free") }, "Free|$free|FLOAT"));
            Assert.Equal(new[] { "Free=2048.5" }, Fixture.Cooked(real));

            // Summing a string property is refused with 102.
            DTOResponse names = Fixture.Run(Fixture.Task("winsrv1",
                new[] { Fixture.Matrix(0, "Win32_Service", "SUM", "Name=names") }, "Names|$names|STRING"));
            Assert.Equal("102", Fixture.Code(names));
        }

        [Fact]
        public void Job04_ConstraintsJoinedAndPadded()
        {
            // Fax is in the result even though its Started is false. This shows the And binds only
            // to the ProcessId term, not to the whole Or. W32Time matches through 880 and Started.
            // Spooler matches neither term.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[]
                {
                    // State="Stopped" OR ProcessId=880 AND Started=TRUE
                    Fixture.Matrix(0, "Win32_Service", "LIST", "Name=either",
                        new[] { "State|Stopped||DoubleQuote", "ProcessId|880|Or", "Started|TRUE|And" }),
                    Fixture.Matrix(1, "Win32_Service", "VALUE", "Name=byPathAndQuotes",
                        new[] { "PathName|C:\\Windows\\svchost.exe||PathAndQuotes" }),
                    Fixture.Matrix(2, "Win32_Service", "VALUE", "Name=byPath",
                        new[] { "PathName|\"C:\\Windows\\spoolsv.exe\"||Path" }),
                    Fixture.Matrix(3, "Win32_Service", "VALUE", "Name=byNumber", new[] { "ProcessId|0" })
                },
                "Either|$either|LIST", "PathAndQuotes|$byPathAndQuotes|STRING", "Path|$byPath|STRING", "Number|$byNumber|STRING"));

            // Both path paddings take a path written with single backslashes. PathAndQuotes gets
            // the path bare and Path gets it already in double quotes; each finds exactly one
            // service. A constraint with no type or padding compares the number as given:
            // ProcessId 0 is Fax.
            Assert.Equal(new[] { "Either=W32Time,Fax", "PathAndQuotes=W32Time", "Path=Spooler", "Number=Fax" },
                Fixture.Cooked(response));
        }

        [Fact]
        public void Job05_MatricesInSeveralNamespacesOnOneConnection()
        {
            // Three matrices run against one host in two namespaces. The thermal reading keeps its
            // UInt32 value, 3010.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[]
                {
                    Fixture.Matrix(0, "Win32_Service", "VALUE", "State=st", new[] { "Name|Fax||DoubleQuote" }),
                    Fixture.Matrix(1, "root\\wmi:MSAcpi_ThermalZoneTemperature", "VALUE", "CurrentTemperature=temp"),
                    Fixture.Matrix(2, "Win32_OperatingSystem", "VALUE", "OSArchitecture=arch")
                },
                "FaxState|$st|STRING", "Temperature|$temp|UINT32", "Architecture|$arch|STRING"));

            Assert.Equal(new[] { "FaxState=Stopped", "Temperature=3010", "Architecture=64-bit" }, Fixture.Cooked(response));
        }

        [Fact]
        public void Job06_ListRecipes()
        {
            // Matrix 1's RemoveHotFix filter keeps only KB2 of the three fixes. "$Matrix0" and
            // "$Matrix1" name whole matrices, not variables.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[]
                {
                    Fixture.Matrix(0, "Win32_Service", "LIST", "Name=name,ProcessId=pid"),
                    Fixture.Matrix(1, "Win32_QuickFixEngineering", "LIST", "Description=fix,HotFixID=kb",
                        extra: "Matrix.1.FilterType = RemoveHotFix\n")
                },
                "Names|$name|LIST", "Rows|$Matrix0|LIST", "Fixes|$Matrix1|LIST"));

            // The five data nodes are three rows of Matrix0, one row of Matrix1 and one node for
            // Names.
            Assert.Equal(5, response.Data.Length);
            Assert.Equal(new[] { "name=Spooler", "pid=1234" }, response.Data[0].Cooked.Select(c => c.ScanDetail + "=" + c.CookedData));
            // The row nodes come first, even though Names is listed first. Each row's values are
            // named by their variable names, and the plain LIST recipe joins all names with
            // commas.
            Assert.Equal(new[]
            {
                "name=Spooler", "pid=1234", "name=W32Time", "pid=880", "name=Fax", "pid=0",
                "fix=Office Add-in", "kb=KB2", "Names=Spooler,W32Time,Fax"
            }, Fixture.Cooked(response));
        }

        [Fact]
        public void Job07_CompareRecipes()
        {
            // Each COMPARE recipe checks a matrix's values against that matrix's Comparing
            // entries.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[]
                {
                    Fixture.Matrix(0, "Win32_Service", "LIST", "Name=all", comparings: new[] { "Fax", "Spooler", "W32Time" }),
                    Fixture.Matrix(1, "Win32_Service", "LIST", "Name=some", comparings: new[] { "Spooler" })
                },
                "AllApproved|$all|COMPARE", "SomeApproved|$some|COMPARE"));

            string[] cooked = Fixture.Cooked(response).ToArray();
            // Index 0 gives 1 when every value is approved and 0 otherwise. An all-approved recipe
            // has no index 1. SomeApproved1 lists the unapproved Fax and W32Time joined by ",,". A
            // COMPARE over a math recipe answers 102, because that result has no matrix with
            // approved values.
            Assert.Equal(new[] { "AllApproved0=1", "SomeApproved0=0" }, cooked.Take(2));
            // The unapproved values come in no set order.
            Assert.Equal(new[] { "Fax", "W32Time" }, cooked[2].Substring("SomeApproved1=".Length).Split(",,").OrderBy(v => v));

            // A math result has no matrix with approved values.
            Assert.Equal("102", Fixture.Code(Fixture.Run(Fixture.Task("winsrv1",
                new[] { Fixture.Matrix(0, "Win32_Service", "COUNT", "Name=count") }, "Plus|$count 1 +|INT64", "Approved|$Plus|COMPARE"))));
        }

        [Fact]
        public void Job08_BooleanAndTimestampRecipesAndTheirTypeCheck()
        {
            // Matrices 0 and 1 read the Boolean Started of Fax and Spooler. Matrix 2 reads the
            // operating system's InstallDate datetime.
            string[] matrices =
            {
                Fixture.Matrix(0, "Win32_Service", "VALUE", "Started=faxStarted", new[] { "Name|Fax||DoubleQuote" }),
                Fixture.Matrix(1, "Win32_Service", "VALUE", "Started=spoolerStarted", new[] { "Name|Spooler||DoubleQuote" }),
                Fixture.Matrix(2, "Win32_OperatingSystem", "VALUE", "InstallDate=installed")
            };
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1", matrices,
                "FaxStarted|$faxStarted|BOOLEAN", "SpoolerStarted|$spoolerStarted|BOOLEAN", "Installed|$installed|TIMESTAMP"));
            // Booleans are reported as 0 or 1. The timestamp comes through as the unchanged DMTF
            // datetime string.
            Assert.Equal(new[] { "FaxStarted=0", "SpoolerStarted=1", "Installed=20260101120000.000000+000" },
                Fixture.Cooked(response));

            // The same Boolean variable under a STRING recipe is refused with 102.
            DTOResponse mismatch = Fixture.Run(Fixture.Task("winsrv1", matrices, "FaxStarted|$faxStarted|STRING"));
            Assert.Equal("102", Fixture.Code(mismatch));
        }

        [Fact]
        public void Job09_MathRecipes()
        {
            // Recipes are postfix, and a later recipe can refer to an earlier one by name, as
            // Whole uses $Half.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[]
                {
                    Fixture.Matrix(0, "Win32_Service", "VALUE", "ProcessId=a", new[] { "Name|Spooler||DoubleQuote" }),
                    Fixture.Matrix(1, "Win32_Service", "VALUE", "ProcessId=b", new[] { "Name|W32Time||DoubleQuote" }),
                    Fixture.Matrix(2, "root\\wmi:MSAcpi_ThermalZoneTemperature", "VALUE", "CurrentTemperature=t")
                },
                "Half|$a $b + 2 /|INT32", "Quarter|$t 4 /|INT16", "Celsius|$t 10 / 273.15 -|FLOAT",
                "ByZero|$a 0 /|UINT32", "Whole|$Half 2 *|INT64"));

            string[] cooked = Fixture.Cooked(response).ToArray();
            // (1234 + 880) / 2 = 1057. 3010 / 4 = 752.5, reported as 752 for INT16. Dividing by
            // zero gives 0 rather than an error. 1057 * 2 = 2114.
            Assert.Equal(new[] { "Half=1057", "Quarter=752", "ByZero=0", "Whole=2114" },
                cooked.Where(c => !c.StartsWith("Celsius")));
            // 3010 / 10 - 273.15 = 27.85 is compared to six decimal places, because of how the
            // float is printed.
            Assert.Equal(27.85, double.Parse(cooked.Single(c => c.StartsWith("Celsius")).Split('=')[1]), 6);
        }

        [Fact]
        public void Job10_DeltaAndAverageBetweenPolls()
        {
            // The host's Bytes and Frames both start at 1000.
            Fixture.Host("counter1", Counter(1000));
            DTORequest request = Fixture.Request(Fixture.Task("counter1",
                new[] { Fixture.Matrix(0, "Win32_PerfRawData_Counter", "VALUE", "Bytes=bytes,Frames=frames") },
                "Delta|^bytes|UINT64", "Rate|@frames|UINT64"));
            WMI module = new WMI();

            // The rate is the change over the whole seconds between the two polls' scans.
            Stopwatch fromFirstStart = Stopwatch.StartNew();
            // A first poll has no earlier value, so both the delta and the average answer 0.
            Assert.Equal(new[] { "Delta=0", "Rate=0" }, Fixture.Cooked(module.Execute(request)));
            // The first run marks the request as no longer a first scan. The second run reuses the
            // same request and module, so the first poll's values are carried over.
            Assert.False(request.isFirstScan());
            Stopwatch fromFirstEnd = Stopwatch.StartNew();

            Fixture.Host("counter1", Counter(1600));
            // The sleep guarantees at least one whole second between the scans, so the upper bound
            // below never divides by zero.
            Thread.Sleep(1500);
            // least covers only the time from the end of the first run to the start of the second.
            // most covers the start of the first run to the end of the second. The real gap
            // between the scans lies in between.
            double least = fromFirstEnd.Elapsed.TotalSeconds;
            string[] second = Fixture.Cooked(module.Execute(request)).ToArray();
            double most = fromFirstStart.Elapsed.TotalSeconds;

            Assert.Equal("Delta=600", second[0]);
            // Whole seconds truncate. With least 1.5 and most 2.3, the rate must lie between 600 /
            // 2 = 300 and 600 / 1 = 600.
            Assert.InRange(long.Parse(second[1].Split('=')[1]), 600 / (long)most, 600 / (long)least);
        }

        /// <summary>
        /// A value given as {"UInt64": n} sets the property's CIM type, as {"UInt32": 1234} does in
        /// Fixture.Services.
        /// </summary>
        private static string Counter(int value)
        {
            return "{\"namespaces\": {\"root\\\\cimv2\": {\"Win32_PerfRawData_Counter\": [{\"Bytes\": {\"UInt64\": " + value
                + "}, \"Frames\": {\"UInt32\": " + value + "}}]}}}";
        }

        [Fact]
        public void Job12_ErrorResponses()
        {
            // Each case below changes this one valid task in a single place.
            string[] matrices = { Fixture.Matrix(0, "Win32_Service", "VALUE", "State=st", new[] { "Name|Fax||DoubleQuote" }) };
            string task = Fixture.Task("winsrv1", matrices, "State|$st|STRING");

            // A missing task id answers 102 and names AG_ERR_MIS_009 in the message.
            DTOResponse noTaskId = Fixture.Run(task.Replace("TaskID = 7", ""));
            Assert.Equal("102", Fixture.Code(noTaskId));
            Assert.Contains("AG_ERR_MIS_009", noTaskId.Message);
            // A missing class name, an unknown ProcessingType, an unknown class, an unknown
            // namespace, a recipe without $, and a stored old value with an unreadable timestamp
            // all answer 102.
            Assert.Equal("102", Fixture.Code(Fixture.Run(task.Replace("Matrix.0.WMIClassName = Win32_Service", ""))));
            Assert.Equal("102", Fixture.Code(Fixture.Run(task.Replace("ProcessingType = VALUE", "ProcessingType = MEDIAN"))));
            Assert.Equal("102", Fixture.Code(Fixture.Run(task.Replace("Win32_Service", "Win32_Nothing"))));
            Assert.Equal("102", Fixture.Code(Fixture.Run(task.Replace("root\\cimv2", "root\\nothing"))));
            Assert.Equal("102", Fixture.Code(Fixture.Run(task.Replace("$st", "st"))));
            Assert.Equal("102", Fixture.Code(Fixture.Run(task + "Matrix.0.Var.0.OldValue = 5\nMatrix.0.Var.0.OldTimestamp = yesterday\n")));
            // A constraint that matches no instance answers 201, unlike a COUNT over nothing,
            // which answers 0.
            Assert.Equal("201", Fixture.Code(Fixture.Run(task.Replace("Value = Fax", "Value = Nothing"))));

            // This host file carries a user and password. Without the matching AGENT_USERNAME and
            // AGENT_PASSWORD, the module answers 103.
            Fixture.Host("guarded", "{\"user\": \"ops\", \"password\": \"pw\", \"namespaces\": {\"root\\\\cimv2\": {\"Win32_Service\": [{\"Name\": \"Fax\", \"State\": \"Stopped\"}]}}}");
            string guarded = task.Replace("winsrv1", "guarded");
            try
            {
                Assert.Equal("103", Fixture.Code(Fixture.Run(guarded)));
                Environment.SetEnvironmentVariable("AGENT_USERNAME", "ops");
                Environment.SetEnvironmentVariable("AGENT_PASSWORD", "wrong");
                Assert.Equal("103", Fixture.Code(Fixture.Run(guarded)));
                Environment.SetEnvironmentVariable("AGENT_PASSWORD", "pw");
                Assert.Equal(new[] { "State=Stopped" }, Fixture.Cooked(Fixture.Run(guarded)));
            }
            finally
            {
                // The credentials are process-wide, so they are cleared even when an assertion
                // fails. Otherwise later tests would run with them set.
                Environment.SetEnvironmentVariable("AGENT_USERNAME", null);
                Environment.SetEnvironmentVariable("AGENT_PASSWORD", null);
            }
        }

        [Fact]
        public async Task Job12_UnreachableHostAnswers201AfterOneRetry()
        {
            // Meanwhile a host that is up by the retry answers a delta recipe's two passes.
            File.Delete(Path.Combine(Fixture.Folder, "latehost.json"));
            // The background run starts while latehost.json is absent, so its first attempt fails.
            // The file appears after three seconds, before the retry.
            Task<DTOResponse> late = Task.Run(() => Fixture.Run(Fixture.Task("latehost",
                new[] { Fixture.Matrix(0, "Win32_Service", "VALUE", "ProcessId=pid") }, "Delta|^pid|UINT32")));
            Thread.Sleep(3000);
            Fixture.Host("latehost", Fixture.Services);

            Stopwatch watch = Stopwatch.StartNew();
            // nosuchhost never gets a file, so its retry also fails.
            DTOResponse response = Fixture.Run(Fixture.Task("nosuchhost",
                new[] { Fixture.Matrix(0, "Win32_Service", "VALUE", "State=st") }, "State|$st|STRING"));

            Assert.Equal("201", Fixture.Code(response));
            Assert.Contains("AG_ERR_WMI_005", response.Message);
            // The 201 arrives only after at least 20 seconds, which is the time the one retry
            // waited.
            Assert.True(watch.Elapsed.TotalSeconds >= 20);
            // The late host's first poll of a delta recipe still answers 0 once the retry reaches
            // it.
            Assert.Equal(new[] { "Delta=0" }, Fixture.Cooked(await late));
        }

        [Fact]
        public void Job13_HostNameEntryPoints()
        {
            // The parameters are read from the file without the task id conversion that
            // Fixture.Request does.
            Hashtable parameters = new MatrixParser().LoadTaskParamsFromFile(Fixture.TaskFile(Fixture.Task("winsrv1",
                new[] { Fixture.Matrix(0, "Win32_Service", "COUNT", "Name=running", new[] { "State|Running||DoubleQuote" }) },
                "Running|$running|INT64")));
            Collection<Matrix> matrices = MatrixParser.ParseMatrix(parameters);

            // The controller runs the matrices against a host name given directly. The first
            // report's first value is the COUNT of Running services, 2.
            ReportDataCollection reports = new MatrixController(false).Run("winsrv1", matrices, MatrixParser.ParseScanDetail(parameters));
            Assert.Equal("2", reports[0][0].DataValue);

            // Clearing CurValue shows that the query processor alone fills it again, with the
            // count stored as the string "2".
            matrices[0].Variables[0].CurValue.Clear();
            new MatrixQueryProcessor().Run("winsrv1", matrices[0]);
            Assert.Equal(new object[] { "2" }, matrices[0].Variables[0].CurValue.ToArray());
        }

        [Fact]
        public void Job14_MatrixDefinitionFilesRoundTrip()
        {
            // The task combines a LIST matrix with both padded constraints, approved values and a
            // filter, plus a registry COUNT matrix. Every field the dump must carry is set.
            string file = Fixture.TaskFile(Fixture.Task("winsrv1",
                new[]
                {
                    Fixture.Matrix(0, "Win32_Service", "LIST", "Name=name,ProcessId=pid",
                        new[] { "State|Running||DoubleQuote", "PathName|C:\\x|Or|PathAndQuotes" }, new[] { "Spooler" },
                        "Matrix.0.FilterType = RemoveHotFix\n"),
                    Fixture.Matrix(1, "REGISTRY", "COUNT", "DisplayName=apps",
                        new[] { "RootKey|HKEY_LOCAL_MACHINE", "SubKey|Software\\x", "Method|GetStringValue" })
                },
                "Apps|$apps|UINT32", "Names|$name|LIST", "Approved|$name|COMPARE", "Half|$apps 2 /|FLOAT"));

            // ParseMatrix and ParseScanDetail also accept a file path, as well as the Hashtable
            // that Job13 passes.
            Collection<Matrix> matrices = MatrixParser.ParseMatrix(file);
            Collection<ScanDetail> details = MatrixParser.ParseScanDetail(file);
            string dump = MatrixParser.DumpMatrixIntoString(matrices, details);
            string dumpFile = Path.Combine(Fixture.Folder, "dump.txt");
            // The dump written to a file must parse back into matrices that dump to the same text.
            // The checks below show the padding, the Or joining, the filter and the registry
            // method survive the trip.
            Assert.True(MatrixParser.DumpMatrixIntoFile(dumpFile, matrices, details));

            Collection<Matrix> again = MatrixParser.ParseMatrix(dumpFile);
            Assert.Equal(dump, MatrixParser.DumpMatrixIntoString(again, MatrixParser.ParseScanDetail(dumpFile)));
            Assert.Equal(MatrixConstraintPaddingType.PathAndQuotes, again[0].Constraints[1].ConstraintPaddingType);
            Assert.Equal(MatrixConstraintType.Or, again[0].Constraints[1].ConstraintType);
            Assert.Equal(MatrixFilterType.RemoveHotFix, again[0].FilterType);
            Assert.Equal(MatrixImplMethod.Registry, again[1].ImplMethod);
        }
    }
}
