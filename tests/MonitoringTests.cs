/*
 * These tests check the foreground monitoring form and REGConfig's rule loading in one process,
 * against a registry that Mono keeps in a fresh temporary folder. The static constructor points
 * MONO_REGISTRY_PATH at that folder before any registry access. Each test's constructor then
 * rebuilds the service and power-setting keys and empties REGConfig's static collections. The
 * tests write DWORD rules under the Performance key, whose name prefixes mark their kind, then
 * call REG_LoadConfig and check both REGConfig's answers and the values it writes back.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using SmartThrottling;
using Xunit;

namespace ZendaZa.Tests
{
    /// <summary>
    /// The foreground monitoring's trust check and the REGConfig rules behind it, in this process, with
    /// Mono's registry in a scratch folder.
    /// </summary>
    public class MonitoringTests
    {
        const string Service = @"SYSTEM\CurrentControlSet\Services\EvritraProcessManagement";
        /// <summary>
        /// Rules is a full path, as Registry.SetValue and GetValue need, while Service and
        /// PowerSetting are relative to Registry.LocalMachine.
        /// </summary>
        const string Rules = @"HKEY_LOCAL_MACHINE\" + Service + @"\Performance";
        const string PowerSlider = Rules + @"\PowerSlider";
        const string PowerSetting = @"SYSTEM\CurrentControlSet\Control\Power\PowerSettings\e73a048d-bf27-4f12-9731-8b2076e8891f\6475d9c7-367e-4832-bce2-4c28b9d7e126";

        /// <summary>
        /// A new GUID per process gives each run an empty registry, so keys left by earlier runs
        /// are not seen.
        /// </summary>
        static MonitoringTests()
        {
            // Read once, at the first registry use in this process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), "zendaza-registry-" + Guid.NewGuid().ToString("N")));
        }

        public MonitoringTests()
        {
            // Passing false means a missing key does not throw, as on the first test of a run.
            Registry.LocalMachine.DeleteSubKeyTree(Service, false);
            Registry.LocalMachine.DeleteSubKeyTree(PowerSetting, false);
            // The service's install creates these keys.
            Registry.LocalMachine.CreateSubKey(PowerSetting).Close();
            Registry.LocalMachine.CreateSubKey(Service + @"\Performance\PowerSlider").Close();
            // These collections are static, so rules loaded by one test would otherwise stay for
            // the next.
            REGConfig.Controll_APPs.Clear();
            REGConfig.Controll_APPPolicy.Clear();
            REGConfig.Turbo_APPs.Clear();
            REGConfig.ExcludeAPP.Clear();
        }

        static void Rule(string name, int value)
        {
            Registry.SetValue(Rules, name, value, RegistryValueKind.DWord);
        }

        static object Attributes()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + PowerSetting, "Attributes", null);
        }

        [Fact]
        public void FormStaysIdleWhenNotStartedByTheTrustService()
        {
            // The rule is in the registry, but the form must load without reading it: nothing
            // enters Controll_APPs and Attributes stays unset.
            Rule("@Teams.exe", 0x321000);
            bool loaded = false;
            using (var form = new Form1())
            {
                form.Load += (s, e) => loaded = true;
                form.Show();
                // Pumps pending messages so that Load runs before the form is disposed.
                Application.DoEvents();
            }
            Assert.True(loaded);
            Assert.Empty(REGConfig.Controll_APPs);
            Assert.Null(Attributes());
        }

        [Fact]
        public void LoadConfigMarksThePowerSettingAndExcludesUnderscoreNames()
        {
            Rule("_Explorer.exe", 1);
            REGConfig.REG_LoadConfig();
            Assert.Equal(2, Attributes());
            // The leading underscore is stripped and the name is upper-cased, so "_Explorer.exe"
            // becomes "EXPLORER.EXE".
            Assert.Equal(new[] { "EXPLORER.EXE" }, REGConfig.ExcludeAPP);
        }

        [Fact]
        public void LoadConfigCreatesAnAbsentPowerSettingAndLoadsTheRules()
        {
            // This deletes the key that the constructor created, with throwing left on, to show
            // that REG_LoadConfig recreates it.
            Registry.LocalMachine.DeleteSubKeyTree(PowerSetting);
            Rule("!Game.exe", 7);
            REGConfig.REG_LoadConfig();
            Assert.Equal(2, Attributes());
            Assert.Equal(7UL, REGConfig.QueryTurbo("Game.exe"));
        }

        [Fact]
        public void PolicyRulesAnswerDcPLxElseAcPLxAndDropRulesWithoutPLx()
        {
            // As asserted, 0x321000 answers 3 and 0x020000 answers 2, while 0x001000 answers 0 and
            // is not kept. Name lookups ignore case.
            Rule("@Teams.exe", 0x321000);
            Rule("@Zoom.exe", 0x020000);
            Rule("@Idle.exe", 0x001000);
            REGConfig.REG_LoadConfig();
            Assert.Equal(3, REGConfig.QueryAPPPLx("teams.EXE"));
            Assert.Equal(2, REGConfig.QueryAPPPLx("zoom.exe"));
            Assert.Equal(0, REGConfig.QueryAPPPLx("IDLE.EXE"));
            Assert.False(REGConfig.Controll_APPs.ContainsKey("IDLE.EXE"));
            Assert.Equal(0, REGConfig.QueryAPPPLx("Other.exe"));
        }

        [Fact]
        public void ListedApplicationWritesItsRawRuleToPowerPrefer()
        {
            Rule("@Teams.exe", 0x321000);
            REGConfig.REG_LoadConfig();
            REGConfig.QueryAPPPLx("Teams.EXE");
            // Power_Prefer receives the whole rule value, not the 3 that the query returned.
            Assert.Equal(0x321000, Registry.GetValue(PowerSlider, "Power_Prefer", null));
        }

        [Fact]
        public void TurboRulesAnswerAndWriteEPPTurboOnlyForListedNames()
        {
            Rule("!Game.exe", 7);
            REGConfig.REG_LoadConfig();
            // An unlisted name answers 0 and writes nothing.
            Assert.Equal(0UL, REGConfig.QueryTurbo("Other.EXE"));
            Assert.Null(Registry.GetValue(PowerSlider, "Policy_EPPTurbo", null));
            Assert.Equal(7UL, REGConfig.QueryTurbo("game.exe"));
            Assert.Equal(7, Registry.GetValue(PowerSlider, "Policy_EPPTurbo", null));
        }

        [Fact]
        public void QueryLogIsZeroWhenTheFlagIsAbsentElseItsValue()
        {
            // The constructor recreated PowerSlider empty, so the flag is absent here.
            Assert.Equal(0, REGConfig.QueryLog());
            Registry.SetValue(PowerSlider, "Policy_DynamicPLxLog", 3, RegistryValueKind.DWord);
            Assert.Equal(3, REGConfig.QueryLog());
        }
    }
}
