/*
 * Checks that plugin start-up runs its eight numbered bootstrap steps in order, activates every
 * critical patch and registers the skills, all read from the log and skill table the shared
 * fixture captured at start. It also checks that stopping the host removes every Harmony patch the
 * plugin owns and clears its runtime state. The stop test restarts the plugin before it returns,
 * because every test in the "Plugin" collection shares one started fixture.
 */
using System.Linq;
using HarmonyLib;
using PellaRenExample;
using Xunit;

namespace PellaRen.Tests
{
    [Collection("Plugin")]
    public sealed class StartTests
    {
        private readonly PluginFixture _fixture;
        public StartTests(PluginFixture fixture) { _fixture = fixture; }

        [Fact]
        public void Start_RunsTheEightStepsInOrder_PatchesEveryCriticalTarget_AndRegistersTheSkills()
        {
            string log = _fixture.StartLog;
            // Starting at -1 lets step 1 sit at index 0, while a missing step returns -1 from
            // IndexOf and fails the check.
            int last = -1;
            for (int step = 1; step <= 8; step++)
            {
                int at = log.IndexOf("[BES bootstrap " + step + "/8]");
                Assert.True(at > last, "step " + step + " missing or out of order");
                last = at;
            }
            Assert.Contains("[BES diagnostics] Critical gameplay patches active: 9/9.", log);
            Assert.True(log.IndexOf("PellaRen 0.4.6 loaded") > last);
            // The sorted keys must be exactly 15001 to 15008, with no gap and no extra entry.
            Assert.Equal(Enumerable.Range(15001, 8), BrivovelSkillSystem.Registered.Keys.Select(k => (int)k).OrderBy(k => k));
            Assert.All(BrivovelSkillSystem.Registered, e => Assert.Equal((int)e.Key, e.Value.FixedSkillId));
        }

        [Fact]
        public void Stop_LeavesNoPatchOfThePlugin_AndClearsItsRuntime()
        {
            GameHost.Stop();
            try
            {
                // Gathers the owners of every method patched anywhere in the process, so a patch
                // the plugin left on any target fails the check.
                Assert.DoesNotContain(Launch.PluginGUID, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
                Assert.Null(BesRuntime.Settings);
                Assert.Null(BesRuntime.HarmonyInstance);
            }
            finally
            {
                // The restart sits in finally so later tests still find a running plugin even when
                // an assertion above fails.
                _fixture.Start();
            }
            Assert.Contains("Critical gameplay patches active: 9/9.", _fixture.StartLog);
        }
    }
}
