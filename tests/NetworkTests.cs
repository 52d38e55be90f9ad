/*
 * Drives a Session with received network messages and reads back what it sent. The tests check how
 * occupancy, deposits, claw mirroring, scrap values, credits and won prizes pass between host and
 * clients. Most tests run as host; one starts as a client and expects its requests to go to the
 * host rather than be applied locally.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs 10, 12 and 13: gift boxes, multiplayer and the carpet fix.
    /// </summary>
    public class NetworkTests
    {
        [Fact]
        public void AMachineInUseByAnotherPlayerIsBusyUntilFreed()
        {
            using var session = new Session(config: Session.FreePlay);
            // Client 1 takes machine 0, so the host's own player must be refused and stay free.
            session.Run("land 3", "recv LethalClawMachine_Occupancy i:0 u:1");

            Assert.Contains("machine 0: \"Claw Machine (In Use)\"", session.Run("look 0"));
            string refused = session.Run("use 0", "status");
            Assert.Contains("[Tip] Claw Machine Busy: Another player is currently using this claw machine.", refused);
            Assert.Contains("player: free", refused);

            // The largest ulong as occupant is expected to free the machine again.
            session.Run("recv LethalClawMachine_Occupancy i:0 u:18446744073709551615");
            Assert.Contains("machine 0: \"Play Claw Machine (FREE PLAY) : [E]\"", session.Run("look 0"));
        }

        [Fact]
        public void TheHostAppliesAndRelaysEachClientMessageToEveryone()
        {
            using var session = new Session();
            session.Run("land 3", "hold Mug 40");
            GrabbableObject mug = Session.Player.currentlyHeldObjectServer;
            // The mug is handed to a second player with client id 1, so the scrap-value messages
            // below concern scrap that this player holds.
            Session.Player.currentlyHeldObjectServer = null;
            mug.playerHeldBy = new GameObject("Player 1").AddComponent<PlayerControllerB>();
            mug.playerHeldBy.playerClientId = 1;
            string sent = session.Run(
                "recv LethalClawMachine_Occupancy i:0 u:1",
                "recv LethalClawMachine_Deposit i:1 i:15",
                "recv LethalClawMachine_ClawMirror i:2 f:0.3 f:0.2 f:0.14 f:16 b:0",
                "recv LethalClawMachine_SyncScrapValue u:1 i:5 f:0 v:0,0,0",
                "sent");

            Assert.Equal(
                new[] { "Occupancy", "Deposit", "ClawMirror", "SyncScrapValue" },
                Regex.Matches(sent, @"sent LethalClawMachine_(\w+) to all").Select(m => m.Groups[1].Value));
            // The relayed deposit payload is the two arguments 1 and 15, written as little-endian
            // four-byte ints.
            Assert.Contains("sent LethalClawMachine_Deposit to all: 01-00-00-00-0F-00-00-00", sent);
            Assert.Contains("(15/60)", session.Run("look 1"));
            // The claw is expected to have moved from its idle point (0.05, 0.00) toward the
            // mirrored target (0.3, 0.2) without reaching it.
            Vector2 claw = Session.Machine(2).Refs.Claw.CurrentXZ;
            Assert.InRange(claw.x, 0.06f, 0.29f);
            Assert.InRange(claw.y, 0.01f, 0.19f);
            Assert.Equal(5, mug.scrapValue);

            // A client's payment only lowers the value of scrap that its own player holds.
            session.Run("recv LethalClawMachine_SyncScrapValue u:1 i:5000 f:0 v:0,0,0");
            mug.playerHeldBy = Session.Player;
            session.Run("recv LethalClawMachine_SyncScrapValue u:1 i:2 f:0 v:0,0,0");
            // Neither the raise to 5000 nor the change made after the mug went back to the host's
            // player took effect or was relayed.
            Assert.Equal(5, mug.scrapValue);
            Assert.DoesNotContain("SyncScrapValue", session.Run("sent"));
        }

        [Fact]
        public void TheHostSpawnsAClientsWonPrizeWithinBoundsAndDeductsItsCredits()
        {
            using var session = new Session();
            string output = session.Run(
                "land 3",
                "credits 100",
                // Not playing machine 0, then a knife that machine 2 doesn't stock: both refused.
                "recv LethalClawMachine_SpawnWonScrap i:0 i:0 i:50 v:-25,-1.6,14 f:-2.6",
                "recv LethalClawMachine_Occupancy i:2 u:1",
                "recv LethalClawMachine_SpawnWonScrap i:2 i:10 i:50 v:-25,-1.6,14 f:-2.6",
                "recv LethalClawMachine_SpawnWonScrap i:2 i:9 i:5000 v:90,90,90 f:50",
                "recv LethalClawMachine_DeductCredits i:30",
                "recv LethalClawMachine_DeductCredits i:0",
                "wait 1",
                "status");

            // Of the four spawn requests, only the one for item 9 is accepted, and its asked value
            // of 5000 comes out as 2000.
            Assert.Single(Regex.Matches(output, "Spawned miniature"));
            Assert.Contains("Spawned miniature won claw prize: Gold bar (value: 2000)", output);
            // At machine 2's pickup bay, not where the client said.
            Assert.Matches(@"scrap: Gold bar worth 2000 \(object 1\) at \(-25\.\d\d, -2\.5\d, 1[67]\.\d\d\), scale 0\.48", output);
            // Credits go from 100 to 70 for the deduction of 30; the deduction of 0 changes
            // nothing.
            Assert.Contains("credits: 70", output);
        }

        [Fact]
        public void AWonGiftBoxIsFilledOnTheHostWithASurpriseWorthAtLeastThePrize()
        {
            using var session = new Session();
            session.Run("land 3", "recv LethalClawMachine_Occupancy i:0 u:1");
            // Six gift prizes worth 150 each are won at machine 0, which client 1 holds.
            for (int i = 0; i < 6; i++)
            {
                session.Run("recv LethalClawMachine_SpawnWonScrap i:0 i:3 i:150 v:-25,-1.6,14 f:-2.6");
            }
            session.Run("wait 0.1");

            GiftBoxItem[] gifts = Object.FindObjectsOfType<GiftBoxItem>();
            Assert.Equal(6, gifts.Length);
            // Each box's contents must be an item other than a gift or a kitchen knife, must match
            // its prefab, must be worth at least the 150 paid, and must be marked as loaded from
            // save.
            Assert.All(gifts, gift =>
            {
                Assert.DoesNotContain(gift.objectInPresentItem.itemName, new[] { "Gift", "Kitchen knife" });
                Assert.Same(gift.objectInPresentItem.spawnPrefab, gift.objectInPresent);
                Assert.True(gift.objectInPresentValue >= 150 && gift.loadedItemFromSave);
            });
        }

        [Fact]
        public void AClientAsksTheHostForItsPrizeAndCreditsAndFollowsScrapUpdates()
        {
            using var session = new Session(client: true, config: "[Gameplay]\nAllowCreditsFallback = true\n");
            string sent = session.Run("land 3", "credits 60", "use 0", "sent");
            // As a client, paying at machine 0 sends the deduction to the host, client 0; the
            // credits shown below stay at 60.
            Assert.Contains("sent LethalClawMachine_DeductCredits to client 0: 19-00-00-00", sent);

            // Once the prize falls into the chute, the client asks the host to spawn it and spawns
            // nothing itself.
            Session.DropPrizeIntoChute(0);
            string output = session.Run("wait 1", "sent", "status");
            Assert.Contains("sent LethalClawMachine_SpawnWonScrap to client 0", output);
            Assert.DoesNotContain("Spawned miniature", output);
            Assert.Contains("credits: 60", output);

            // Only the host spawns won scrap.
            Assert.DoesNotContain("Spawned miniature", session.Run("recv LethalClawMachine_SpawnWonScrap i:0 i:9 i:50 v:-25,-1.6,14 f:-2.6"));

            // The object id printed by the gift command becomes the target of the scrap update.
            string present = Regex.Match(session.Run("gift -2.0"), @"\(object (\d+)\)").Groups[1].Value;
            string status = session.Run($"recv LethalClawMachine_SyncScrapValue u:{present} i:77 f:0.48 v:-24,-2.5,13", "wait 1", "status");
            Assert.Contains($"scrap: Mug worth 77 (object {present}) at (-24.00, -2.50, 13.00), scale 0.48", status);
        }

        [Fact]
        public void GiftContentsAimedBelowTheCarpetAreLiftedOnTheCompanyMoonOnly()
        {
            using var session = new Session();

            // Aimed at -2.50 on the company moon, the target is raised to -2.46 and a fixer is
            // added. Aimed at -2.60 there, or at -2.50 after land 5, no fixer is added and the
            // target is -2.56.
            string lifted = session.Run("land 3", "gift -2.50");
            Assert.Contains("carpet fixer added", lifted);
            Assert.Contains("floor target (-24.00, -2.46, 12.00)", lifted);
            string low = session.Run("gift -2.60");
            Assert.Contains("no carpet fixer", low);
            Assert.Contains("floor target (-24.00, -2.56, 12.00)", low);
            string elsewhere = session.Run("land 5", "gift -2.50");
            Assert.Contains("no carpet fixer", elsewhere);
            Assert.Contains("floor target (-24.00, -2.56, 12.00)", elsewhere);
        }
    }
}
