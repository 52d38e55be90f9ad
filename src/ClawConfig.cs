/*
 * Holds the mod's BepInEx configuration entries and turns the tier entries into per-machine
 * settings. Plugin.Awake calls Bind with the plugin's ConfigFile before it applies the Harmony
 * patches. Until then every static field is null, and reading an entry's Value throws. Bind
 * creates or loads one entry per field, grouped into the Placement, Tier_Low, Tier_Medium,
 * Tier_High, LuckyPipe and Gameplay sections. GetTierSettings reads the three tier groups on every
 * call, floors or clamps the user values, and merges them with fixed speeds, timers, reach and
 * colours chosen per tier.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace LethalClawMachine
{
    /// <summary>
    /// Contains configurations for the world placement, loot logic, and gameplay settings of the Claw Machines.
    /// Each entry is bound with its own detailed description.
    /// </summary>
    public static class ClawConfig
    {
        // ------------------------------------------------
        // 1. PLACEMENT SETTINGS (INSIDE LETHALCASINO)
        // ------------------------------------------------
        public static ConfigEntry<float> SpawnPosX;
        /// <summary>
        /// SpawnPosY and SpawnPosZ pair with SpawnPosX to form one centre point; the entries store
        /// raw floats, and nothing in this class combines them into a vector or checks their range.
        /// </summary>
        public static ConfigEntry<float> SpawnPosY;
        public static ConfigEntry<float> SpawnPosZ;
        public static ConfigEntry<float> SpawnRotationY;
        public static ConfigEntry<float> MachineSpacing;
        /// <summary>
        /// SnapToGround and SpawnWithoutLethalCasino are on/off switches; like every field here
        /// they hold the entry object itself, so code that reads Value sees the current setting
        /// rather than a copy taken at startup.
        /// </summary>
        public static ConfigEntry<bool> SnapToGround;
        public static ConfigEntry<bool> SpawnWithoutLethalCasino;

        // ------------------------------------------------
        // 2. LOW-TIER MACHINE SETTINGS (EASY GRAB)
        // ------------------------------------------------
        public static ConfigEntry<int> LowCost;
        /// <summary>
        /// GetTierSettings never hands these Low tier values out unchanged: cost and prize bounds
        /// pass through Mathf.Max floors, and grip and slip pass through Clamp01 first.
        /// </summary>
        public static ConfigEntry<int> LowMinPrize;
        public static ConfigEntry<int> LowMaxPrize;
        public static ConfigEntry<float> LowGripStrength;
        public static ConfigEntry<float> LowSlipChance;

        // ------------------------------------------------
        // 3. MEDIUM-TIER MACHINE SETTINGS (STANDARD CLAW)
        // ------------------------------------------------
        public static ConfigEntry<int> MediumCost;
        /// <summary>
        /// The Medium entries reuse the Low tier key names; BepInEx tells them apart by section, so
        /// renaming a section stops the values players already saved from being loaded.
        /// </summary>
        public static ConfigEntry<int> MediumMinPrize;
        public static ConfigEntry<int> MediumMaxPrize;
        public static ConfigEntry<float> MediumGripStrength;
        public static ConfigEntry<float> MediumSlipChance;

        // ------------------------------------------------
        // 4. HIGH-TIER MACHINE SETTINGS (JACKPOT CLAW)
        // ------------------------------------------------
        public static ConfigEntry<int> HighCost;
        /// <summary>
        /// The High entries get the largest prize floors in GetTierSettings, 20 for the minimum and
        /// 40 for the maximum, while the cost floor is 1 as for the other tiers.
        /// </summary>
        public static ConfigEntry<int> HighMinPrize;
        public static ConfigEntry<int> HighMaxPrize;
        public static ConfigEntry<float> HighGripStrength;
        public static ConfigEntry<float> HighSlipChance;

        // ------------------------------------------------
        // 5. LUCKY PIPE INTEGRATION (PIT BOSS LUCK)
        // ------------------------------------------------
        public static ConfigEntry<bool> EnableLuckyPipeIntegration;
        /// <summary>
        /// The LuckyPipe entries are only bound here; GetTierSettings does not read them, so the
        /// base grip and slip it returns carry no luck adjustment.
        /// </summary>
        public static ConfigEntry<float> LuckyPipeGripBonus;
        public static ConfigEntry<float> LuckyPipeSlipReduction;
        public static ConfigEntry<float> LuckyPipeValueMultiplier;
        public static ConfigEntry<float> LuckyPipeMagnetAssist;

        // ------------------------------------------------
        // 6. GENERAL GAMEPLAY SETTINGS
        // ------------------------------------------------
        public static ConfigEntry<int> PrizesPerMachine;
        /// <summary>
        /// PrizesPerMachine and the other Gameplay entries reach callers exactly as bound, with no
        /// floor or clamp applied in this class.
        /// </summary>
        public static ConfigEntry<bool> FreePlayMode;
        public static ConfigEntry<bool> AllowCreditsFallback;
        public static ConfigEntry<float> SoundVolume;

        /// <summary>
        /// Binds all configuration parameters.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // --- 1. Placement ---
            SpawnPosX = config.Bind("Placement", "SpawnPosX", -26.5f, "Center X coordinate on Gordion (Company moon) for the 3 claw machines.");
            SpawnPosY = config.Bind("Placement", "SpawnPosY", -2.53f, "Center Y coordinate on Gordion (Company moon). Automatically snapped to floor if SnapToGround is true.");
            SpawnPosZ = config.Bind("Placement", "SpawnPosZ", 16.15f, "Center Z coordinate on Gordion (Company moon), right next to the Roulette table inside LethalCasino.");
            SpawnRotationY = config.Bind("Placement", "SpawnRotationY", 270.0f, "Y rotation (degrees) for the row of claw machines. 270 faces +X into the casino room.");
            MachineSpacing = config.Bind("Placement", "MachineSpacing", 1.52f, "Distance in meters between adjacent claw machines.");
            SnapToGround = config.Bind("Placement", "SnapToGround", true, "Raycast downward on spawn to sit each claw machine flush on the ground.");
            SpawnWithoutLethalCasino = config.Bind("Placement", "SpawnWithoutLethalCasino", true, "Spawn the claw machines on the Company moon even if LethalCasino is not installed.");

            // --- 2. Low Tier ---
            LowCost = config.Bind("Tier_Low", "PlayCost", 25, "Loot value required to play the Low-Tier (Easy) claw machine.");
            // MinPrizeValue and MaxPrizeValue are separate entries, and GetTierSettings floors
            // each on its own; a saved Low maximum of 3 comes back as 10.
            LowMinPrize = config.Bind("Tier_Low", "MinPrizeValue", 38, "Minimum scrap value of prizes inside the Low-Tier claw machine.");
            LowMaxPrize = config.Bind("Tier_Low", "MaxPrizeValue", 90, "Maximum scrap value of prizes inside the Low-Tier claw machine.");
            // The default 0.88 already lies between 0 and 1, so Clamp01 in GetTierSettings passes
            // it through unchanged; a saved 1.4 would come back as 1 and a saved -0.2 as 0.
            LowGripStrength = config.Bind("Tier_Low", "BaseGripStrength", 0.88f, "Base claw grip strength (0.0 - 1.0) for the Low-Tier machine. Higher = easier to win.");
            LowSlipChance = config.Bind("Tier_Low", "BaseSlipChance", 0.08f, "Base probability (0.0 - 1.0) that a grabbed prize slips on the Low-Tier machine.");

            // --- 3. Medium Tier ---
            MediumCost = config.Bind("Tier_Medium", "PlayCost", 60, "Loot value required to play the Medium-Tier (Standard) claw machine.");
            MediumMinPrize = config.Bind("Tier_Medium", "MinPrizeValue", 95, "Minimum scrap value of prizes inside the Medium-Tier claw machine.");
            MediumMaxPrize = config.Bind("Tier_Medium", "MaxPrizeValue", 180, "Maximum scrap value of prizes inside the Medium-Tier claw machine.");
            MediumGripStrength = config.Bind("Tier_Medium", "BaseGripStrength", 0.50f, "Base claw grip strength (0.0 - 1.0) for the Medium-Tier machine.");
            MediumSlipChance = config.Bind("Tier_Medium", "BaseSlipChance", 0.60f, "Base probability (0.0 - 1.0) that a grabbed prize slips on the Medium-Tier machine.");

            // --- 4. High Tier ---
            HighCost = config.Bind("Tier_High", "PlayCost", 130, "Loot value required to play the High-Tier (Jackpot) claw machine.");
            // With the floor of 20 in GetTierSettings, a saved High minimum of 5 is returned as
            // 20, while the default 230 passes through unchanged.
            HighMinPrize = config.Bind("Tier_High", "MinPrizeValue", 230, "Minimum scrap value of prizes inside the High-Tier claw machine.");
            HighMaxPrize = config.Bind("Tier_High", "MaxPrizeValue", 450, "Maximum scrap value of prizes inside the High-Tier claw machine.");
            HighGripStrength = config.Bind("Tier_High", "BaseGripStrength", 0.34f, "Base claw grip strength (0.0 - 1.0) for the High-Tier machine. Tough without Lucky Pipe!");
            HighSlipChance = config.Bind("Tier_High", "BaseSlipChance", 0.65f, "Base probability (0.0 - 1.0) that a grabbed prize slips on the High-Tier machine.");

            // --- 5. Lucky Pipe Integration ---
            EnableLuckyPipeIntegration = config.Bind("LuckyPipe", "EnableLuckyPipeIntegration", true, "Read the player's Lucky Pipe luckiness stat from LethalCasino and apply it to claw grip, slip resistance, centering assist, and prize value.");
            // These defaults are plain fractions, or a length in metres for the magnet entry; only
            // the description text says how each scales with luckiness, and no code in this class
            // applies them.
            LuckyPipeGripBonus = config.Bind("LuckyPipe", "MaxGripBonus", 0.30f, "Extra grip strength added at 100% Lucky Pipe luckiness.");
            LuckyPipeSlipReduction = config.Bind("LuckyPipe", "MaxSlipReduction", 0.48f, "Fraction of slip chance removed at 100% Lucky Pipe luckiness (0.48 = 48% less slipping).");
            LuckyPipeValueMultiplier = config.Bind("LuckyPipe", "MaxPrizeValueBonus", 0.35f, "Bonus multiplier applied to won prize scrap value at 100% Lucky Pipe luckiness (0.35 = +35% value).");
            LuckyPipeMagnetAssist = config.Bind("LuckyPipe", "MaxMagnetAssist", 0.035f, "Extra magnetic centering assist radius (in meters) when closing the claw at 100% Lucky Pipe luckiness.");

            // --- 6. Core Gameplay ---
            PrizesPerMachine = config.Bind("Gameplay", "PrizesPerMachine", 12, "Number of physical scrap prizes stocked inside each claw machine.");
            // Both FreePlayMode and AllowCreditsFallback default to false, so a freshly generated
            // config file starts with both disabled.
            FreePlayMode = config.Bind("Gameplay", "FreePlayMode", false, "If true, players can play all claw machines for free without holding any loot. Default false: spend held scrap loot value to win higher-value scrap.");
            AllowCreditsFallback = config.Bind("Gameplay", "AllowCreditsFallback", false, "If true and the player is not holding scrap, allow spending Terminal credits instead of scrap loot value.");
            SoundVolume = config.Bind("Gameplay", "SoundVolume", 0.65f, "Volume multiplier (0.0 - 1.0) for claw machine arcade sound effects.");
        }

        /// <summary>
        /// Retrieves the active settings for a given tier based on config or defaults.
        /// </summary>
        public static ClawTierSettings GetTierSettings(ClawTier tier)
        {
            // Builds a new settings value on each call from the entries' current Value, so the
            // next call sees an edited config and changes to a returned value never reach the
            // entries; Bind must already have run.
            switch (tier)
            {
                // The Low floors are 1 for cost, 5 for the minimum prize and 10 for the maximum;
                // with a saved cost of 0 the machine still costs 1.
                case ClawTier.Low:
                    // ClawSpeed, DropSpeed, AimTimeLimit, ProngReachBonus and both colours have no
                    // config entry behind them, so they can only be changed in this method.
                    return new ClawTierSettings
                    {
                        Tier = ClawTier.Low,
                        DisplayName = "EASY GRAB",
                        Subtitle = "LOW STAKES",
                        PlayCost = Mathf.Max(1, LowCost.Value),
                        MinPrizeValue = Mathf.Max(5, LowMinPrize.Value),
                        MaxPrizeValue = Mathf.Max(10, LowMaxPrize.Value),
                        BaseGripStrength = Mathf.Clamp01(LowGripStrength.Value),
                        BaseSlipChance = Mathf.Clamp01(LowSlipChance.Value),
                        ClawSpeed = 0.72f,
                        DropSpeed = 0.75f,
                        AimTimeLimit = 24.0f,
                        ProngReachBonus = 0.025f,
                        PrimaryColor = new Color(0.10f, 0.45f, 0.32f),
                        GlowColor = new Color(0.15f, 1.0f, 0.58f)
                    };

                // The Medium prize floors are 10 and 20, double the Low ones, while the cost floor
                // stays at 1.
                case ClawTier.Medium:
                    return new ClawTierSettings
                    {
                        Tier = ClawTier.Medium,
                        DisplayName = "STANDARD CLAW",
                        Subtitle = "MID STAKES",
                        PlayCost = Mathf.Max(1, MediumCost.Value),
                        MinPrizeValue = Mathf.Max(10, MediumMinPrize.Value),
                        MaxPrizeValue = Mathf.Max(20, MediumMaxPrize.Value),
                        BaseGripStrength = Mathf.Clamp01(MediumGripStrength.Value),
                        BaseSlipChance = Mathf.Clamp01(MediumSlipChance.Value),
                        ClawSpeed = 0.85f,
                        DropSpeed = 0.85f,
                        AimTimeLimit = 20.0f,
                        ProngReachBonus = 0.010f,
                        PrimaryColor = new Color(0.55f, 0.36f, 0.08f),
                        GlowColor = new Color(1.0f, 0.76f, 0.14f)
                    };

                case ClawTier.High:
                // Any value that is not Low or Medium, including an undefined integer cast to
                // ClawTier, falls through to here and gets the High settings with Tier set to
                // High.
                default:
                    // This tier has the shortest aim time limit (18 against 20 and 24) and the
                    // highest ClawSpeed of the three (0.90 against 0.85 and 0.72).
                    return new ClawTierSettings
                    {
                        Tier = ClawTier.High,
                        DisplayName = "JACKPOT CLAW",
                        Subtitle = "HIGH STAKES",
                        PlayCost = Mathf.Max(1, HighCost.Value),
                        MinPrizeValue = Mathf.Max(20, HighMinPrize.Value),
                        MaxPrizeValue = Mathf.Max(40, HighMaxPrize.Value),
                        BaseGripStrength = Mathf.Clamp01(HighGripStrength.Value),
                        BaseSlipChance = Mathf.Clamp01(HighSlipChance.Value),
                        ClawSpeed = 0.90f,
                        DropSpeed = 0.82f,
                        AimTimeLimit = 18.0f,
                        ProngReachBonus = 0.020f,
                        PrimaryColor = new Color(0.52f, 0.07f, 0.25f),
                        GlowColor = new Color(1.0f, 0.18f, 0.52f)
                    };
            }
        }
    }
}
