using HarmonyLib;
using LethalClawMachine.Machine;
using LethalClawMachine.Physics;
using Unity.Netcode;
using UnityEngine;

namespace LethalClawMachine.Patches;

[HarmonyPatch(typeof(RoundManager))]
internal static class RoundManagerPatches
{
    /// <summary>
    /// The Company moon's level id, which spawning and the gift box fix check.
    /// </summary>
    internal const int CompanyMoonLevelId = 3;

    // Runs on every client for every level change. Spawn only when arriving
    // at the Company moon; despawn at all other moons.
    [HarmonyPatch("FinishGeneratingNewLevelClientRpc")]
    [HarmonyPostfix]
    private static void OnFinishGeneratingNewLevelClientRpc(RoundManager __instance)
    {
        if (__instance == null || __instance.currentLevel == null)
        {
            return;
        }

        if (__instance.currentLevel.levelID == CompanyMoonLevelId)
        {
            ClawMachineManager.SpawnAllMachinesOnCompanyMoon();
        }
        else
        {
            // Despawn is called from this hook and from end-of-round, ship leave and disconnect,
            // so it can run more than once for a single visit.
            ClawMachineManager.DespawnAllMachines();
        }
    }

    [HarmonyPatch("DespawnPropsAtEndOfRound")]
    [HarmonyPostfix]
    private static void OnDespawnPropsAtEndOfRound()
    {
        ClawMachineManager.DespawnAllMachines();
    }
}

[HarmonyPatch(typeof(StartOfRound))]
internal static class StartOfRoundPatches
{
    // Late joiners load the level directly, which may not fire the round-manager
    // generation hook for them, so they rely on this ship-landed hook too.
    [HarmonyPatch("OnShipLandedMiscEvents")]
    [HarmonyPostfix]
    private static void OnShipLanded(StartOfRound __instance)
    {
        if (__instance == null || __instance.currentLevel == null)
        {
            return;
        }

        if (__instance.currentLevel.levelID == RoundManagerPatches.CompanyMoonLevelId)
        {
            // This can run after the round-manager hook has already spawned machines on the same
            // visit.
            ClawMachineManager.SpawnAllMachinesOnCompanyMoon();
        }
    }

    [HarmonyPatch("ShipLeave")]
    [HarmonyPostfix]
    private static void OnShipLeave()
    {
        ClawMachineManager.DespawnAllMachines();
    }
}

[HarmonyPatch(typeof(GameNetworkManager))]
internal static class GameNetworkManagerPatches
{
    // Runs on every client when a host/client starts disconnecting. Ensures no
    // machines or network handlers linger.
    [HarmonyPatch("StartDisconnect")]
    [HarmonyPrefix]
    private static void OnStartDisconnect()
    {
        // As a prefix, this runs before the original disconnect method. Machines are removed
        // before the handlers are unregistered.
        ClawMachineManager.DespawnAllMachines();
        ClawMachineManager.UnregisterNetworkHandlers();
    }
}

// Gift boxes opened on the Company moon can pick a floor target below the
// carpet; a short-lived fixer lifts that target back onto the carpet.
[HarmonyPatch(typeof(GiftBoxItem))]
internal static class GiftBoxItemPatches
{
    [HarmonyPatch("OpenGiftBoxClientRpc")]
    [HarmonyPostfix]
    private static void OnOpenGiftBoxClientRpc(NetworkObjectReference netObjectRef, Vector3 startFallingPos)
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.currentLevel == null ||
            StartOfRound.Instance.currentLevel.levelID != RoundManagerPatches.CompanyMoonLevelId)
        {
            return;
        }

        // Only boxes opened at or above -2.55 get a fixer. The fixer lifts targets below -2.53 to
        // -2.46: a target at -2.60 ends at -2.46, while one at -2.50 is left alone.
        if (startFallingPos.y < -2.55f)
        {
            return;
        }

        if (netObjectRef.TryGet(out NetworkObject giftNetObj) && giftNetObj != null)
        {
            giftNetObj.gameObject.AddComponent<GiftBoxCarpetFloorFixer>().StartPos = startFallingPos;
        }
    }
}

internal class GiftBoxCarpetFloorFixer : MonoBehaviour
{
    public Vector3 StartPos;

    // Waits a few frames so the spawned scrap has settled its floor target.
    private int _framesWaited;

    private void LateUpdate()
    {
        _framesWaited++;
        // Returns on the first two LateUpdate calls, so the check runs on the third.
        if (_framesWaited < 3)
        {
            return;
        }

        GrabbableObject grab = GetComponent<GrabbableObject>();
        if (grab != null && !grab.isHeld && grab.targetFloorPosition.y < -2.53f)
        {
            grab.targetFloorPosition = new Vector3(
                grab.targetFloorPosition.x,
                -2.46f,
                grab.targetFloorPosition.z);
            grab.fallTime = 0f;
            grab.hasHitGround = false;
            grab.reachedFloorTarget = false;
        }

        // Runs once. The fixer removes itself whether or not it changed anything, including when
        // there is no GrabbableObject.
        Destroy(this);
    }
}
