/*
 * Runs registry matrices against host files whose "registry" section maps key paths under
 * HKEY_LOCAL_MACHINE to typed values. Host builds one template for either architecture, and the
 * operating system's OSArchitecture decides whether the Wow6432Node branch is read. The expected
 * lists and counts follow from that template: a subkey marked "denied" gives nothing, a nested
 * subkey is read only when Recursive is true, and the key itself adds a null when it lacks the
 * value. Constraints that are too few or a method that isn't supported answer 102.
 */
using dradaria.agent.framework;
using Xunit;

namespace WMIModule.Tests
{
    /// <summary>
    /// Registry matrices: each variable's value read from every subkey of SubKey and from SubKey itself,
    /// the 32-bit keys first on a 64-bit host.
    /// </summary>
    public class RegistryTests
    {
        private const string Uninstall = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        private static string Host(string architecture)
        {
            // Locked is the string "denied" instead of a value map. Patch sits one level below
            // App2, and only Software has a Wow6432Node twin.
            return """
                {"namespaces": {"root\\cimv2": {"Win32_OperatingSystem": [{"OSArchitecture": "ARCH"}]}},
                 "registry": {"HKEY_LOCAL_MACHINE": {
                   "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\App1": {"DisplayName": {"REG_SZ": "App One"}},
                   "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\App2": {"DisplayName": {"REG_SZ": "App Two"}},
                   "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\App2\\Patch": {"DisplayName": {"REG_SZ": "Patch"}},
                   "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Locked": "denied",
                   "Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Old": {"DisplayName": {"REG_SZ": "Old 32"}},
                   "SYSTEM\\Setup": {"SystemSetupInProgress": {"REG_DWORD": 0}}
                 }}}
                """.Replace("ARCH", architecture);
        }

        /// <summary>
        /// The Recursive key is written only when asked for, and its text is passed as given, so "
        /// true " also tests spacing.
        /// </summary>
        private static string[] Keys(string subKey, string method = "GetStringValue", string recursive = null)
        {
            string[] keys = { "RootKey|HKEY_LOCAL_MACHINE", "SubKey|" + subKey, "Method|" + method };
            return recursive == null ? keys : new[] { keys[0], keys[1], keys[2], "Recursive|" + recursive };
        }

        [Fact]
        public void Job11_ListOfValuesBelowAKeyOnA64BitHost()
        {
            Fixture.Host("reg64", Host("64-bit"));
            DTOResponse response = Fixture.Run(Fixture.Task("reg64",
                new[] { Fixture.Matrix(0, "REGISTRY", "LIST", "DisplayName=name", Keys(Uninstall, recursive: "False")) },
                "Names|$name|LIST"));

            // On a 64-bit host the 32-bit subkeys come first (Old 32), then the 32-bit Uninstall
            // key itself, which has no DisplayName (null). Next come App1 and App2, then the
            // 64-bit Uninstall key itself (null). Locked gives no entry, and Patch is skipped
            // without recursion.
            Assert.Equal(new[] { "Names=Old 32,null,App One,App Two,null" }, Fixture.Cooked(response));

            // Only the Software branch has a 32-bit node.
            DTOResponse system = Fixture.Run(Fixture.Task("reg64",
                new[] { Fixture.Matrix(0, "REGISTRY", "VALUE", "SystemSetupInProgress=setup", Keys("SYSTEM\\Setup", "GetDWORDValue")) },
                "Setup|$setup|STRING"));
            // SYSTEM\Setup has no 32-bit twin, so a 64-bit host still finds the single DWORD,
            // reported as "0".
            Assert.Equal(new[] { "Setup=0" }, Fixture.Cooked(system));
        }

        [Fact]
        public void ValueCountAndRecursiveOnA32BitHostSkipDeniedKeys()
        {
            Fixture.Host("reg32", Host("32-bit"));
            DTOResponse response = Fixture.Run(Fixture.Task("reg32",
                new[]
                {
                    Fixture.Matrix(0, "REGISTRY", "VALUE", "DisplayName=one", Keys(Uninstall + "\\App1")),
                    Fixture.Matrix(1, "REGISTRY", "COUNT", "DisplayName=level", Keys(Uninstall)),
                    Fixture.Matrix(2, "REGISTRY", "COUNT", "DisplayName=all", Keys(Uninstall, recursive: " true "))
                },
                "One|$one|STRING", "Level|$level|INT64", "All|$all|INT64"));

            // With no 32-bit node read, Level counts App One, App Two and the null of Uninstall
            // itself, giving 3. Locked adds nothing. The recursive count adds Patch, giving 4.
            Assert.Equal(new[] { "One=App One", "Level=3", "All=4" }, Fixture.Cooked(response));
        }

        [Fact]
        public void MisconfiguredRegistryMatrixAnswers102()
        {
            Fixture.Host("reg32", Host("32-bit"));
            string[] tooFew = { "RootKey|HKEY_LOCAL_MACHINE", "SubKey|" + Uninstall };
            // A matrix without a Method constraint, and one asking for GetBinaryValue, are both
            // refused with 102.
            foreach (string[] keys in new[] { tooFew, Keys(Uninstall, "GetBinaryValue") })
            {
                DTOResponse response = Fixture.Run(Fixture.Task("reg32",
                    new[] { Fixture.Matrix(0, "REGISTRY", "LIST", "DisplayName=name", keys) }, "Names|$name|LIST"));
                Assert.Equal("102", Fixture.Code(response));
            }
        }
    }
}
