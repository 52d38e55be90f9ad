// Stand-in for the optional LethalCasino plugin. It is not LethalCasino: it only keeps each
// player's luckiness (0..1, set by the host) and the game each gambling player is at, in the
// members that the claw machine's bridge looks up.
using System.Collections.Generic;
using BepInEx;

namespace LethalCasino
{
    /// <summary>
    /// Luckiness and gambling state by player id.
    /// </summary>
    [BepInPlugin("casinomaker.LethalCasino", "LethalCasino", "1.0.0")]
    public class LethalCasinoPlugin : BaseUnityPlugin
    {
        public static readonly Dictionary<ulong, float> PlayerLuckiness = new Dictionary<ulong, float>();

        /// <summary>
        /// A player is gambling while listed, at the game named here.
        /// </summary>
        public static readonly Dictionary<ulong, string> PlayersGambling = new Dictionary<ulong, string>();
    }
}
