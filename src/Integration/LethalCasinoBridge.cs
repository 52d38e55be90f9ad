/*
 * Finds the optional LethalCasino plugin by its GUID among the chainloader's loaded plugins and,
 * if the config allows, takes its static luckiness and gambling dictionaries by reflection.
 * EnsureInitialized must run first: until then, or when the plugin, the setting or a field is
 * missing, both dictionaries stay null, so GetPlayerLuckiness returns 0 and SetPlayerGamblingState
 * does nothing.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalClawMachine.Integration
{
    /// <summary>
    /// Reads the Lucky Pipe luckiness from LethalCasino and tells it who is gambling here.
    /// LethalCasino is optional, so it is found at run time through the chainloader and
    /// reflection, never referenced at compile time.
    /// </summary>
    public static class LethalCasinoBridge
    {
        private const string LethalCasinoGuid = "casinomaker.LethalCasino";

        private static bool _initialized;
        private static IDictionary<ulong, float> _playerLuckiness;
        private static IDictionary<ulong, string> _playersGambling;

        public static bool IsLethalCasinoInstalled { get; private set; }

        public static void EnsureInitialized()
        {
            if (_initialized) return;
            // Set before the lookup so that a missing plugin or field is not searched for again on
            // later calls.
            _initialized = true;

            if (!Chainloader.PluginInfos.TryGetValue(LethalCasinoGuid, out PluginInfo casino))
            {
                Plugin.Log.LogInfo("LethalCasino not found: Lucky Pipe luck is off.");
                return;
            }

            IsLethalCasinoInstalled = true;
            // IsLethalCasinoInstalled stays true when the setting is off; only the dictionaries
            // stay null.
            if (!ClawConfig.EnableLuckyPipeIntegration.Value) return;

            System.Type casinoType = casino.Instance.GetType();
            // A missing field (via ?.) or one of another type (via as) both leave null here.
            _playerLuckiness = casinoType.GetField("PlayerLuckiness")?.GetValue(null) as IDictionary<ulong, float>;
            _playersGambling = casinoType.GetField("PlayersGambling")?.GetValue(null) as IDictionary<ulong, string>;
            Plugin.Log.LogInfo($"LethalCasino found: Lucky Pipe luck is {(_playerLuckiness != null ? "on" : "unavailable")}.");
        }

        /// <summary>
        /// 0..1, and 0 whenever the luck cannot be read.
        /// </summary>
        public static float GetPlayerLuckiness(PlayerControllerB player)
        {
            if (player == null || _playerLuckiness == null) return 0f;
            // An unlisted player gives 0; stored values are clamped, so 1.4 gives 1 and -0.2 gives
            // 0.
            return _playerLuckiness.TryGetValue(player.playerClientId, out float luckiness) ? Mathf.Clamp01(luckiness) : 0f;
        }

        public static void SetPlayerGamblingState(PlayerControllerB player, bool isGambling, string gameName)
        {
            if (player == null || _playersGambling == null) return;
            if (isGambling)
            {
                // The indexer replaces the game name of a player already listed.
                _playersGambling[player.playerClientId] = gameName;
            }
            else
            {
                _playersGambling.Remove(player.playerClientId);
            }
        }
    }
}
