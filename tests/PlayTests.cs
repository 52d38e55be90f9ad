/*
 * Drives a `Session` through scripted text commands and checks two things: the text it returns,
 * and live Unity objects such as the player, the claw and the audio clips. Each test opens its own
 * `Session` in a `using`, so nothing carries over between tests. `Session.FreePlay` is used alone
 * or with extra config sections appended to switch features. Turns follow a fixed order: land,
 * optionally hold or fund, use a machine, steer with press, then wait or run until the claw is
 * idle.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs 5 to 9, 11 and 14 to 16: paying, playing a turn, winning, luck, containment, turn
    /// safety and sound.
    /// </summary>
    public class PlayTests
    {
        [Fact]
        public void ScrapPaysTheCostConsumingCheapItemsAndKeepingTheRest()
        {
            using var session = new Session();
            // The Mug worth 20 falls short of machine 0's cost of 25, so it is taken whole as part
            // payment and the turn has not started yet.
            session.Run("land 3", "hold Mug 20", "use 0");

            Assert.Contains("held: nothing", session.Run("status"));
            Assert.Contains("(20/25)", session.Run("look 0"));
            // Only 5 is still due, so the Airhorn worth 40 pays it and stays held, now worth 35,
            // and the claw starts aiming.
            string status = session.Run("hold Airhorn 40", "use 0", "status");
            Assert.Contains("machine 0 Low at (-26.50, -2.60, 14.60): in use, claw Aiming", status);
            Assert.Contains("held: Airhorn worth 35", status);

            // Worth exactly what is due: consumed whole, and the turn starts.
            status = session.Run("hold Gold bar 60", "use 1", "status");
            Assert.Contains("machine 1 Medium at (-26.50, -2.60, 16.15): in use", status);
            Assert.Contains("held: nothing", status);

            // Nothing is held, so machine 2 refuses with its 130 minimum and stays free with an
            // idle claw.
            string refused = session.Run("use 2", "status");
            Assert.Contains("[Tip] JACKPOT CLAW: Hold a scrap item worth at least 130 loot value to play!", refused);
            Assert.Contains("machine 2 High at (-26.50, -2.60, 17.70): free, claw Idle at (0.05, 0.00), 12 prizes, last sound ClawLoseBuzzer", refused);
        }

        [Fact]
        public void FreePlayStartsATurnWithNothingHeld()
        {
            using var session = new Session(config: Session.FreePlay);

            // Free play starts the turn with nothing held and no payment.
            Assert.Contains("machine 0 Low at (-26.50, -2.60, 14.60): in use, claw Aiming", session.Run("land 3", "use 0", "status"));
        }

        [Fact]
        public void TerminalCreditsPayWhenNoScrapIsHeld()
        {
            using var session = new Session(config: "[Gameplay]\nAllowCreditsFallback = true\n");
            // No scrap is held, so 60 credits pay machine 0's 25 and leave 35.
            string status = session.Run("land 3", "credits 60", "use 0", "status");

            Assert.Contains("in use", status);
            Assert.Contains("credits: 35", status);

            // Ten credits do not cover machine 1's 60, so it stays free and the balance is
            // untouched.
            string refused = session.Run("credits 10", "use 1", "status");
            Assert.Contains("(or have 60 terminal credits)", refused);
            Assert.Contains("machine 1 Medium at (-26.50, -2.60, 16.15): free", refused);
            Assert.Contains("credits: 10", refused);
        }

        [Fact]
        public void ATurnLocksThePlayerMovesWithinTheRailsAndRunsTheWholeCycle()
        {
            using var session = new Session(config: Session.FreePlay);
            session.Run("land 3", "use 0");
            // `dynamic` reads `Refs.Claw` and `Refs.CameraAnchor` through runtime binding.
            dynamic machine = Session.Machine(0);
            Transform camera = Session.Player.gameplayCamera.transform;

            Assert.True(Session.Player.disableMoveInput && Session.Player.disableLookInput && Session.Player.inSpecialInteractAnimation);
            Assert.Equal(((Transform)machine.Refs.CameraAnchor).position, camera.position);
            // Holding d for two seconds leaves the claw at x 0.54, the rail edge, checked to three
            // decimals.
            session.Run("press d 2");
            Assert.Equal(0.54f, (float)machine.Refs.Claw.CurrentXZ.x, 3);
            // Over the chute, where no prize lies, so the claw comes up empty.
            session.Run("press left down 3");
            // Holding left and down for three seconds reaches the opposite corner, (-0.54, -0.44).
            Assert.Equal((-0.54f, -0.44f), ((float)machine.Refs.Claw.CurrentXZ.x, (float)machine.Refs.Claw.CurrentXZ.y));

            session.Run("press space 0.05");
            // `RunUntilIdle` returns the output text, every claw state passed through, and the
            // brightest light seen.
            var (_, states, _) = session.RunUntilIdle(0);

            Assert.Equal(new[] { "Descending", "Closing", "Lifting", "ReturningToChute", "Releasing", "Resetting", "Idle" }, states);
            Assert.False(Session.Player.disableMoveInput || Session.Player.disableLookInput);
            // Once the turn ends, the camera is back at its local head height of 1.6.
            Assert.Equal(new Vector3(0f, 1.6f, 0f), camera.localPosition);
            Assert.Contains("free, claw Idle at (0.05, 0.00), 12 prizes, last sound ClawLoseBuzzer", session.Run("status"));
        }

        [Fact]
        public void EscapeAndTheAimTimerDropTheClaw()
        {
            using var session = new Session(config: Session.FreePlay);
            session.Run("land 3", "use 0", "press escape 0.05");

            Assert.Equal("Descending", Session.Machine(0).Refs.Claw.State.ToString());
            session.RunUntilIdle(0);
            // Machine 2 still aims after 17.9 seconds but descends by 18.1, so its aim timer runs
            // out between the two.
            session.Run("use 2", "wait 17.9");
            Assert.Equal("Aiming", Session.Machine(2).Refs.Claw.State.ToString());
            session.Run("wait 0.2");
            Assert.Equal("Descending", Session.Machine(2).Refs.Claw.State.ToString());
        }

        [Fact]
        public void AWonPrizeIsPaidDispensedAsAMiniatureAndRestocked()
        {
            using var session = new Session(config: Session.FreePlay);
            // The test lets one second of simulated time pass before the turn begins.
            session.Run("land 3", "wait 1", "use 0");
            session.SteerOverPrizeAndDrop(0);
            var (output, states, maxLight) = session.RunUntilIdle(0);

            Match win = Regex.Match(output, @"You won (.+) worth (\d+) credits!");
            Assert.True(win.Success, output);
            Assert.Contains("Releasing", states);
            // The landing point printed in the output must match where the miniature scrap object
            // now sits.
            string landing = Regex.Match(output, @"landing at (\(.+\))").Groups[1].Value;
            string status = session.Run("status");
            Assert.Contains($"scrap: {win.Groups[1].Value} worth {win.Groups[2].Value} (object 1) at {landing}, scale 0.48", status);
            // Twelve prizes again shows the won prize was replaced. The fanfare shows the win
            // sound played.
            Assert.Contains("machine 0 Low at (-26.50, -2.60, 14.60): free, claw Idle at (0.05, 0.00), 12 prizes, last sound ClawWinFanfare", status);
            // The brightest light during the cycle must exceed 18.
            Assert.True(maxLight > 18f);
        }

        [Fact]
        public void LuckyPipeRaisesThePayoutAndMarksThePlayerAsGambling()
        {
            using (var session = new Session(config: Session.FreePlay))
            {
                // With `luck 1` set, starting a turn marks the player as gambling on machine 0.
                string status = session.Run("land 3", "luck 1", "use 0", "status");
                Assert.Contains("gambling: ClawMachine_Low", status);

                int baseValue = Session.DropPrizeIntoChute(0);
                string output = session.Run("wait 1");
                // The payout is the base value times 1.35, rounded, never below the base. For
                // example, a base of 40 pays 54.
                Assert.Contains($"worth {Math.Max(baseValue, (int)Math.Round(baseValue * 1.35))} credits!", output);

                // Dropping with escape and letting the claw finish ends the turn, which clears the
                // gambling mark.
                session.Run("press escape 0.05");
                session.RunUntilIdle(0);
                Assert.Contains("gambling: no", session.Run("status"));
            }

            // With the integration disabled, luck neither marks the player nor changes the payout.
            using (var session = new Session(config: Session.FreePlay + "[LuckyPipe]\nEnableLuckyPipeIntegration = false\n"))
            {
                string status = session.Run("land 3", "luck 1", "use 0", "status");
                Assert.Contains("gambling: no", status);

                int baseValue = Session.DropPrizeIntoChute(0);
                Assert.Contains($"worth {baseValue} credits!", session.Run("wait 1"));
            }
        }

        [Fact]
        public void APrizeKnockedOutOfThePitIsPutBack()
        {
            using var session = new Session();
            session.Run("land 3", "wait 1");
            Transform prize = Session.Prizes(1)[0];
            Transform root = ((Component)Session.Machine(1)).transform;
            // The prize is placed two units along machine 1's local x, well outside the pit.
            prize.position = root.TransformPoint(new Vector3(2f, 1f, 0f));

            session.Run("wait 1");
            Vector3 local = root.InverseTransformPoint(prize.position);
            // Within a second the prize is back inside the pit box. That box is centred at x 0.08
            // and z 0.05, with half sizes 0.56 and 0.45, and lies between 1.15 and 2.2 high.
            Assert.InRange(local.x, 0.08f - 0.56f, 0.08f + 0.56f);
            Assert.InRange(local.z, 0.05f - 0.45f, 0.05f + 0.45f);
            Assert.InRange(local.y, 1.15f, 2.2f);
        }

        [Fact]
        public void DeathLossOfControlAndDespawnEndATurn()
        {
            using var session = new Session(config: Session.FreePlay);
            // Dying frees machine 0 and gives back movement.
            session.Run("land 3", "use 0", "die");
            Assert.Contains("machine 0 Low at (-26.50, -2.60, 14.60): free", session.Run("status"));
            Assert.False(Session.Player.disableMoveInput);

            // The dead flag is cleared so the next `use` can start a turn.
            Session.Player.isPlayerDead = false;
            session.Run("use 1");
            Session.Player.isPlayerControlled = false;
            // Losing control frees machine 1 within a tenth of a second.
            Assert.Contains("machine 1 Medium at (-26.50, -2.60, 16.15): free", session.Run("wait 0.1", "status"));

            Session.Player.isPlayerControlled = true;
            session.Run("use 2");
            // Leaving during a turn on machine 2 frees the player.
            Assert.Contains("player: free", session.Run("leave", "status"));
        }

        [Fact]
        public void SoundsAreGeneratedClipsPlayedAtTheConfiguredVolume()
        {
            using var session = new Session(config: "[Gameplay]\nSoundVolume = 0.5\n");
            string status = session.Run("land 3", "hold Mug 25", "use 0", "press d 0.2", "status");

            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            // Exactly these six clips exist, compared in ordinal order.
            Assert.Equal(
                new[] { "ClawCoinInsert", "ClawGrab", "ClawLoseBuzzer", "ClawMotorLoop", "ClawPrizeSlip", "ClawWinFanfare" },
                clips.Select(c => c.name).OrderBy(n => n, StringComparer.Ordinal));
            foreach (AudioClip clip in clips)
            {
                float[] samples = new float[clip.samples];
                clip.GetData(samples, 0);
                // Every clip's peak sample is above 0.2, so none of them is silent.
                Assert.True(samples.Max() > 0.2f, clip.name);
            }
            Assert.Contains("last sound ClawCoinInsert at 0.45, motor on", status);
            // The second audio source on machine 0 is the one that plays the motor loop.
            AudioSource motor = ((Component)Session.Machine(0)).GetComponentsInChildren<AudioSource>()[1];
            Assert.Equal(("ClawMotorLoop", 0.125f), (motor.lastClip.name, motor.lastVolume));
            // Without a key held, the motor stops within a tenth of a second.
            Assert.Contains("motor off", session.Run("wait 0.1", "status"));
        }
    }
}
