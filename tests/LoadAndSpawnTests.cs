/*
 * Runs the plugin inside a Session and checks its printed output, its config file and the objects
 * it leaves live as it loads, reads its config, spawns claw machines and despawns them. Each test
 * disposes its Session through using. One test opens two Sessions in turn to see an edited config
 * read on the next start. After "land 3", machines and prizes are read back by index 0 to 2.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs 1 to 4: load, configure, spawn and despawn.
    /// </summary>
    public class LoadAndSpawnTests
    {
        [Fact]
        public void LoadWritesEveryConfigEntryPatchesAndDetectsLethalCasino()
        {
            using var session = new Session();

            Assert.Contains("Loading [LethalClawMachine 1.0.0]", session.StartOutput);
            Assert.Contains("LethalCasino found", session.StartOutput);
            Assert.Contains("LethalClawMachine v1.0.0 loaded!", session.StartOutput);
            string config = File.ReadAllText(session.ConfigPath);
            // Each of the 31 entries must carry its description, type and default-value comment
            // lines ahead of the key, so a missing or undocumented entry changes the count.
            Assert.Equal(31, Regex.Matches(config, @"^## .+\n# Setting type: \w+\n# Default value: .+\n\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("PlayCost = 130", config);
            // Patched methods are named as type.method and sorted, so the comparison does not
            // depend on the order Harmony reports them in.
            string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
            Assert.Equal(
                new[] { "GameNetworkManager.StartDisconnect", "GiftBoxItem.OpenGiftBoxClientRpc", "RoundManager.DespawnPropsAtEndOfRound", "RoundManager.FinishGeneratingNewLevelClientRpc", "StartOfRound.OnShipLandedMiscEvents", "StartOfRound.ShipLeave" },
                patched.OrderBy(n => n));
        }

        [Fact]
        public void EditedConfigTakesEffectOnTheNextStartWithinItsClamps()
        {
            string config = "[Placement]\nMachineSpacing = 10\n[Tier_Low]\nPlayCost = 40\nBaseGripStrength = 1.4\nBaseSlipChance = -0.2\n"
                + "[Tier_Medium]\nPlayCost = 0\nMinPrizeValue = 2\n[Tier_High]\nMinPrizeValue = 3\nMaxPrizeValue = 5\n[Gameplay]\nPrizesPerMachine = 30\n";
            using (var session = new Session(config: config))
            {
                session.Run("land 3");

                Assert.Contains("PlayCost = 40", File.ReadAllText(session.ConfigPath));
                dynamic low = Session.Machine(0).Tier;
                dynamic medium = Session.Machine(1).Tier;
                dynamic high = Session.Machine(2).Tier;
                // Expected clamps: grip 1.4 becomes 1 and slip -0.2 becomes 0. Medium's cost 0
                // becomes 1 and its minimum 2 becomes 10. High's 3 and 5 become 20 and 40, and 30
                // prizes per machine become 24.
                Assert.Equal((40, 1f, 0f), ((int)low.PlayCost, (float)low.BaseGripStrength, (float)low.BaseSlipChance));
                Assert.Equal((1, 10), ((int)medium.PlayCost, (int)medium.MinPrizeValue));
                Assert.Equal((20, 40), ((int)high.MinPrizeValue, (int)high.MaxPrizeValue));
                Assert.Equal(24, Session.Prizes(0).Length);
                // 16.15 is the middle machine's z in the default layout, so this measures machine
                // 2 from it. Spacing 10 is expected to give 4, and spacing 1 below gives 1.55, the
                // default gap seen in the spawn test.
                Assert.Equal(4f, ((Component)Session.Machine(2)).transform.position.z - 16.15f, 3);
            }

            using (var session = new Session(config: "[Placement]\nMachineSpacing = 1\n[Gameplay]\nPrizesPerMachine = 2\n"))
            {
                session.Run("land 3");

                // Two prizes per machine are raised to 4.
                Assert.Equal(4, Session.Prizes(0).Length);
                Assert.Equal(1.55f, ((Component)Session.Machine(2)).transform.position.z - 16.15f, 3);
            }
        }

        [Fact]
        public void LandingOnTheCompanyMoonSpawnsThreeStockedMachinesOnce()
        {
            using var session = new Session();
            string output = session.Run("land 3", "status");

            Assert.Single(Regex.Matches(output, "Spawned 3 Claw Machines"));
            Assert.Contains("machine 0 Low at (-26.50, -2.60, 14.60): free, claw Idle at (0.05, 0.00), 12 prizes", output);
            Assert.Contains("machine 1 Medium at (-26.50, -2.60, 16.15): free, claw Idle at (0.05, 0.00), 12 prizes", output);
            Assert.Contains("machine 2 High at (-26.50, -2.60, 17.70): free, claw Idle at (0.05, 0.00), 12 prizes", output);
            // Each machine may stock only items from its own slice. The slices overlap, so Gift is
            // allowed at Low and Medium, and the upper items at Medium and High.
            string[][] slices =
            {
                new[] { "Whoopie cushion", "Rubber ducky", "Mug", "Gift" },
                new[] { "Gift", "Airhorn", "Brass bell", "Toy robot" },
                new[] { "Airhorn", "Brass bell", "Toy robot", "Painting", "Fancy lamp", "Gold bar" }
            };
            for (int m = 0; m < 3; m++)
            {
                Assert.All(Session.Prizes(m), p => Assert.Contains(p.name.Substring("ClawPrize_".Length), slices[m]));
            }
        }

        [Fact]
        public void WithoutLethalCasinoNothingSpawnsWhenSpawnWithoutLethalCasinoIsOff()
        {
            using var session = new Session(casino: false, config: "[Placement]\nSpawnWithoutLethalCasino = false\n");
            string output = session.Run("land 3", "status");

            Assert.Contains("LethalCasino not found", session.StartOutput);
            Assert.Contains("Skipping claw machine spawn", output);
            Assert.Contains("no machines", output);
        }

        [Fact]
        public void MachinesDespawnOnOtherMoonsRoundEndShipLeaveAndDisconnect()
        {
            using var session = new Session();

            foreach (string leaving in new[] { "land 5", "endround", "leave", "disconnect" })
            {
                // Each leaving event follows a fresh landing, so every one of the four must clear
                // the machines on its own.
                Assert.Contains("no machines", session.Run("land 3", leaving, "status"));
            }
            // After the disconnect, no handler is left registered for the occupancy message.
            Assert.Contains("nothing handles LethalClawMachine_Occupancy", session.Run("recv LethalClawMachine_Occupancy i:0 u:1"));
        }
    }
}
