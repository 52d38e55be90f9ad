using UnityEngine;

namespace LethalClawMachine
{
    /// <summary>
    /// One tier's settings as ClawConfig.GetTierSettings reads them: cost, prize range, grip and
    /// slip from the config, and the fixed speeds, aim time, reach and colors.
    /// </summary>
    public class ClawTierSettings
    {
        public ClawTier Tier;
        public string DisplayName;
        public string Subtitle;
        public int PlayCost;
        public int MinPrizeValue;
        public int MaxPrizeValue;
        public float BaseGripStrength;
        public float BaseSlipChance;
        public float ClawSpeed;
        public float DropSpeed;
        public float AimTimeLimit;
        public float ProngReachBonus;
        public Color PrimaryColor;
        public Color GlowColor;
    }
}
