/*
 * Runs the WMI module through Fixture and checks the results. Each test builds a task from
 * numbered matrices and variable recipes. A matrix names a class, an aggregation,
 * property-to-variable mappings, and optional constraints or approved values. A test then checks
 * either the cooked name=value lines or the response code and message. Some tests register their
 * own host JSON before running, and the rest query winsrv1. The rollover test runs one module
 * instance twice, so the second run can compare its values against the first.
 */
using System.Linq;
using System.Text;
using dradaria.agent.framework;
using Xunit;

namespace WMIModule.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the query and recipe jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The first row has a null Name and Size, a fractional Ratio and a Big at the UInt64
        /// maximum. The second row keeps each sum otherwise valid, so each property reaches a
        /// single error path.
        /// </summary>
        private const string Things = """
            {"namespaces": {"root\\cimv2": {"Things": [
              {"Name": null, "Size": null, "Ratio": 1.5, "Big": {"UInt64": 18446744073709551615}},
              {"Name": "x", "Size": 1, "Ratio": 2, "Big": {"UInt64": 1}}
            ]}}}
            """;

        [Fact]
        public void WhereClausePaddingAndJoins()
        {
            // Constraints read as property|value|join|quoting. Under PathAndQuotes the path
            // matches once. Under plain DoubleQuote the single backslashes of the path match
            // nothing.
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[]
                {
                    // The path step doubles the backslash before the quoting step escapes the quotes.
                    Fixture.Matrix(0, "Win32_Service", "COUNT", "Name=pathAndQuotes",
                        new[] { "Description|Syncs \"time\" at C:\\Time||PathAndQuotes" }),
                    Fixture.Matrix(1, "Win32_Service", "COUNT", "Name=quoted", new[] { "Description|Prints \"pages\"||DoubleQuote" }),
                    Fixture.Matrix(2, "Win32_Service", "COUNT", "Name=unescapedPath",
                        new[] { "PathName|C:\\Windows\\svchost.exe||DoubleQuote" }),
                    // A constraint with no type joins with AND; bare words match in any case.
                    Fixture.Matrix(3, "Win32_Service", "LIST", "Name=bare", new[] { "State|running", "StartMode|Auto" }),
                    // Name=Fax OR State="Running" AND StartMode="Manual"
                    Fixture.Matrix(4, "Win32_Service", "LIST", "Name=orOfAnds",
                        new[] { "Name|Fax", "State|Running|Or|DoubleQuote", "StartMode|Manual|And|DoubleQuote" })
                },
                "PathAndQuotes|$pathAndQuotes|INT64", "Quoted|$quoted|INT64", "UnescapedPath|$unescapedPath|INT64",
                "Bare|$bare|LIST", "OrOfAnds|$orOfAnds|LIST"));

            // Results follow the order in which the variables were given to Task.
            Assert.Equal(new[] { "PathAndQuotes=1", "Quoted=1", "UnescapedPath=0", "Bare=Spooler", "OrOfAnds=W32Time,Fax" },
                Fixture.Cooked(response));
        }

        [Fact]
        public void ValueMatrixKeepsTheFirstInstanceUnlessItIsNull()
        {
            // VALUE takes the first returned instance, which on winsrv1 is Spooler.
            DTOResponse first = Fixture.Run(Fixture.Task("winsrv1",
                new[] { Fixture.Matrix(0, "Win32_Service", "VALUE", "Name=name") }, "Name|$name|STRING"));
            Assert.Equal(new[] { "Name=Spooler" }, Fixture.Cooked(first));

            // The first Things row has a null Name, so VALUE fails with 201 and AG_ERR_WMI_037
            // instead of falling through to the second row.
            Fixture.Host("things", Things);
            DTOResponse nullFirst = Fixture.Run(Fixture.Task("things",
                new[] { Fixture.Matrix(0, "Things", "VALUE", "Name=name") }, "Name|$name|STRING"));
            Assert.Equal("201", Fixture.Code(nullFirst));
            Assert.Contains("AG_ERR_WMI_037", nullFirst.Message);
        }

        /// <summary>
        /// The null Size fails with 201. Ratio sums to 1.5 + 2 = 3.5, which has a fraction. Big
        /// adds 1 to the UInt64 maximum, which overflows.
        /// </summary>
        [Theory]
        [InlineData("Size", "201", "AG_ERR_WMI_037")]
        [InlineData("Ratio", "102", "AG_ERR_WMI_040")]
        [InlineData("Big", "102", "AG_ERR_WMI_039")]
        public void SumMatrixRejectsNullFractionAndOverflow(string property, string code, string message)
        {
            Fixture.Host("things", Things);
            DTOResponse response = Fixture.Run(Fixture.Task("things",
                new[] { Fixture.Matrix(0, "Things", "SUM", property + "=total") }, "Total|$total|INT64"));

            Assert.Equal(code, Fixture.Code(response));
            Assert.Contains(message, response.Message);
        }

        [Fact]
        public void RecipeTypeMustMatchTheVariableType()
        {
            // Matrix 0 narrows Win32_Service to Spooler and maps three properties. Matrix 1 reads
            // the install date of the operating system.
            string[] matrices =
            {
                Fixture.Matrix(0, "Win32_Service", "VALUE", "Name=name,Started=started,ProcessId=pid", new[] { "Name|Spooler||DoubleQuote" }),
                Fixture.Matrix(1, "Win32_OperatingSystem", "VALUE", "InstallDate=installed")
            };
            // INT32 takes Name as Spooler and UINT8 turns Started into 1. STRING rejects both
            // InstallDate and ProcessId with 102.
            Assert.Equal(new[] { "Name=Spooler", "Started=1" },
                Fixture.Cooked(Fixture.Run(Fixture.Task("winsrv1", matrices, "Name|$name|INT32", "Started|$started|UINT8"))));
            Assert.Equal("102", Fixture.Code(Fixture.Run(Fixture.Task("winsrv1", matrices, "Installed|$installed|STRING"))));
            Assert.Equal("102", Fixture.Code(Fixture.Run(Fixture.Task("winsrv1", matrices, "Pid|$pid|STRING"))));
        }

        /// <summary>
        /// A recipe without $, a + stuck to a name, an unknown variable, or a matrix named by a
        /// missing index or a letter answers 102. A postfix + short of an operand, or a number
        /// added to the string name, answers 201.
        /// </summary>
        [Theory]
        [InlineData("name", "STRING", "102")]
        [InlineData("$name+pid", "LIST", "102")]
        [InlineData("$nope", "STRING", "102")]
        [InlineData("$nope 1 +", "INT32", "102")]
        [InlineData("$Matrix5", "LIST", "102")]
        [InlineData("$MatrixA", "LIST", "102")]
        [InlineData("$pid +", "INT32", "201")]
        [InlineData("$name 1 +", "INT32", "201")]
        public void BadRecipesAnswerAnError(string recipe, string type, string code)
        {
            DTOResponse response = Fixture.Run(Fixture.Task("winsrv1",
                new[] { Fixture.Matrix(0, "Win32_Service", "LIST", "Name=name,ProcessId=pid") }, "Bad|" + recipe + "|" + type));

            Assert.Equal(code, Fixture.Code(response));
        }

        [Fact]
        public void CompareMatchesWholeEntriesAndChunksUnapprovedValues()
        {
            // One entry contains a comma, followed by 1000 long names numbered 0000 to 0999.
            StringBuilder host = new StringBuilder("{\"namespaces\": {\"root\\\\cimv2\": {\"Apps\": [{\"Name\": \"App, first\"}");
            for (int i = 0; i < 1000; i++)
            {
                host.Append(", {\"Name\": \"Application number " + i.ToString("D4") + " with a long name\"}");
            }
            Fixture.Host("many", host.Append("]}}}").ToString());

            // Matrix 1 keeps only the comma entry and approves "App" and "first" separately, and
            // neither equals that entry whole.
            DTOResponse response = Fixture.Run(Fixture.Task("many",
                new[]
                {
                    // A value's comma turns into a space before it is matched.
                    Fixture.Matrix(0, "Apps", "LIST", "Name=app", comparings: new[] { "App  first" }),
                    Fixture.Matrix(1, "Apps", "LIST", "Name=first", new[] { "Name|App, first||DoubleQuote" }, new[] { "App", "first" })
                },
                "Apps|$app|COMPARE", "First|$first|COMPARE"));

            string[] cooked = Fixture.Cooked(response).ToArray();
            // Index 0 holds 0 for both variables. The later indexes carry the values that were not
            // approved.
            Assert.Equal(new[] { "Apps0", "Apps1", "Apps2", "Apps3", "Apps4", "Apps5", "First0", "First1" },
                cooked.Select(c => c.Split('=')[0]));
            Assert.Equal("Apps0=0", cooked[0]);
            // Unapproved values go in chunks of at most 8192 characters joined by ",,"; five chunks at most.
            string[] chunks = cooked.Skip(1).Take(5).Select(c => c.Substring("AppsN=".Length)).ToArray();
            // Each name is 40 characters and costs 42 with its ",," separator, so a full chunk
            // falls between 8192 - 42 and 8192 characters.
            Assert.All(chunks, chunk => Assert.InRange(chunk.Length, 8192 - 42, 8192));
            string[] unapproved = string.Join(",,", chunks).Split(new[] { ",," }, System.StringSplitOptions.None);
            Assert.Equal(unapproved.Length, unapproved.Distinct().Count());
            Assert.All(unapproved, name => Assert.Matches("^Application number [0-9]{4} with a long name$", name));
            // A chunk holds n names in 42n - 2 characters, with n at most 195, so five chunks
            // carry at most 975 names. The remaining names are dropped, and the approved comma
            // entry never appears.
            Assert.InRange(unapproved.Length, 900, 999);
            // The comma entry appears as a value that was not approved, with its comma turned into
            // a space.
            Assert.Equal(new[] { "First0=0", "First1=App  first" }, cooked.Skip(6));
        }

        [Fact]
        public void DeltaAndAverageRollOverTheTypeRange()
        {
            // The first run on this instance yields 0 for both the delta (^) and the average (@).
            Fixture.Host("wrap", Wrap(4294967290, 2147483640));
            DTORequest request = Fixture.Request(Fixture.Task("wrap",
                new[] { Fixture.Matrix(0, "Counter", "VALUE", "Value=value,Signed=signed") },
                "Delta|^value|UINT32", "SignedDelta|^signed|INT64", "SignedRate|@signed|INT64"));
            dradaria.agent.module.GenericWMIModule.WMI module = new dradaria.agent.module.GenericWMIModule.WMI();
            Assert.Equal(new[] { "Delta=0", "SignedDelta=0", "SignedRate=0" }, Fixture.Cooked(module.Execute(request)));

            // Up to the maximum, one step to the minimum, on to the new value.
            Fixture.Host("wrap", Wrap(5, -2147483640));
            // Time passes between the two runs so that the @ average has an interval to spread
            // over, and that value is checked only as a range.
            System.Threading.Thread.Sleep(1000);
            string[] second = Fixture.Cooked(module.Execute(request)).ToArray();
            // The UINT32 value goes 4294967290 to 4294967295 (5), wraps to 0 (1), then climbs to 5
            // (5), for 11. The SInt32 value goes 2147483640 to 2147483647 (7), steps to
            // -2147483648 (1), then climbs to -2147483640 (8), for 16.
            Assert.Equal(new[] { "Delta=11", "SignedDelta=16" }, second.Take(2));
            // The average spreads the delta of 16 over the elapsed time, so it lands between 1 and
            // 16.
            Assert.InRange(long.Parse(second[2].Split('=')[1]), 1, 16);
        }

        /// <summary>
        /// Builds a host with one Counter instance whose Value is typed UInt32 and whose Signed is
        /// typed SInt32.
        /// </summary>
        private static string Wrap(long value, int signed)
        {
            return "{\"namespaces\": {\"root\\\\cimv2\": {\"Counter\": [{\"Value\": {\"UInt32\": " + value
                + "}, \"Signed\": {\"SInt32\": " + signed + "}}]}}}";
        }
    }
}
