/*
 * Runs one claw machine on this client. It picks a value band of scrap for the machine's tier,
 * stocks the pit with physical prizes, and takes payment in held scrap or terminal credits. Once
 * paid, it takes over the player's input and camera for one claw cycle. Initialize must run first:
 * it hooks the claw and chute sensor events, which drive the banner, sounds and win payout, and
 * ForceExitLocalPlayer undoes the takeover when the cycle ends, the player dies or the object is
 * destroyed. Occupancy, partial deposits and gantry pose go out through ClawMachineManager and
 * come back through the ApplyRemote methods.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalClawMachine.Integration;
using LethalClawMachine.Physics;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace LethalClawMachine.Machine
{
    /// <summary>
    /// Update, LateUpdate and OnGUI all dereference Refs, so Initialize has to be called before
    /// this component's first Update.
    /// </summary>
    public class ClawMachineController : MonoBehaviour
    {
        /// <summary>
        /// Identifies this machine in every ClawMachineManager message it sends.
        /// </summary>
        public int MachineIndex { get; private set; }
        public ClawTierSettings Tier { get; private set; }
        public BuiltClawMachineRefs Refs { get; private set; }

        /// <summary>
        /// ulong.MaxValue is the "nobody" value; the id is set on a local session start or from a
        /// remote occupancy message.
        /// </summary>
        public bool IsOccupied => _activeClientId != ulong.MaxValue;
        public bool IsLocalPlayerActive => _isLocalControlling;

        private ulong _activeClientId = ulong.MaxValue;
        private bool _isLocalControlling;
        private PlayerControllerB _localPlayer;
        /// <summary>
        /// Read when a session starts and again each frame while aiming, so the payout uses the
        /// last value read before the claw dropped.
        /// </summary>
        private float _activeLuckiness;
        /// <summary>
        /// Counts down from Tier.AimTimeLimit while aiming; reaching zero forces a drop, and OnGUI
        /// draws the fraction left.
        /// </summary>
        private float _aimTimer;
        /// <summary>
        /// Set when a prize reaches the chute and read by HandleCycleFinished to decide whether to
        /// play the lose buzzer.
        /// </summary>
        private bool _wonThisTurn;
        /// <summary>
        /// Running scrap value paid toward Tier.PlayCost, shared with other clients through
        /// SendMachineDeposit and reset to 0 once a play is fully paid.
        /// </summary>
        private int _depositedValue;

        private string _statusBanner = "";
        /// <summary>
        /// Seconds of win flashing left; UpdateLightFlash counts it down.
        /// </summary>
        private float _lightFlashTimer;
        /// <summary>
        /// Captured in Initialize so the light returns to this level after a flash.
        /// </summary>
        private float _baseLightIntensity;

        /// <summary>
        /// Local camera pose saved at session start; LateUpdate overwrites the world pose each
        /// frame, and ForceExitLocalPlayer puts this back.
        /// </summary>
        private Vector3 _savedCamLocalPos;
        private Quaternion _savedCamLocalRot;
        /// <summary>
        /// True only if both the gameplay camera and CameraAnchor existed at session start; it
        /// gates both the per-frame override and the restore.
        /// </summary>
        private bool _cameraHijacked;
        /// <summary>
        /// Remembers the visor's state so it is restored rather than forced on at exit.
        /// </summary>
        private bool _visorWasActive;

        private AudioSource _sfxSource;
        /// <summary>
        /// Looping motor sound that plays only while the gantry is being moved.
        /// </summary>
        private AudioSource _motorSource;

        /// <summary>
        /// Accumulates toward the 0.065 s broadcast interval, roughly 15 gantry updates per second.
        /// </summary>
        private float _netSyncTimer;
        /// <summary>
        /// Throttles hover tip refreshes to every 0.25 s; setting it to 1 forces a refresh on the
        /// next frame.
        /// </summary>
        private float _hoverUpdateTimer;
        /// <summary>
        /// Rest position of the drop button; the press offset and the ease back are measured from
        /// it.
        /// </summary>
        private Vector3 _dropButtonRestPos;

        /// <summary>
        /// Prizes currently in the pit; a won prize is removed here before it is destroyed.
        /// </summary>
        private readonly List<ClawPrizeItem> _stockedPrizes = new List<ClawPrizeItem>();
        /// <summary>
        /// Indices into allItemsList for this tier's value band; spawning draws from it and
        /// CanAwardPrize checks against it.
        /// </summary>
        private readonly List<int> _tierItemIndices = new List<int>();

        // OnGUI Style Cache
        private GUIStyle _panelStyle;
        /// <summary>
        /// Built once on first use by EnsureGuiStyles; a null _panelStyle means nothing is built
        /// yet.
        /// </summary>
        private GUIStyle _titleStyle;
        private GUIStyle _subStyle;
        private GUIStyle _luckStyle;
        /// <summary>
        /// Runtime textures aren't freed with the component, so OnDestroy destroys them explicitly.
        /// </summary>
        private Texture2D _darkTex;
        private Texture2D _accentTex;

        /// <summary>
        /// Sets up audio, records the rest poses, hooks the claw and chute events, then builds the
        /// scrap pool and stocks the pit.
        /// </summary>
        public void Initialize(int machineIndex, ClawTierSettings tier, BuiltClawMachineRefs refs)
        {
            MachineIndex = machineIndex;
            Tier = tier;
            Refs = refs;

            // The sound bank must be ready before its MotorLoop clip is assigned to the motor
            // source below.
            ClawSoundBank.EnsureInitialized();

            // spatialBlend 1 makes the sound fully 3D, fading between 2 and 14 metres from the
            // machine.
            _sfxSource = gameObject.AddComponent<AudioSource>();
            _sfxSource.spatialBlend = 1f;
            _sfxSource.minDistance = 2f;
            _sfxSource.maxDistance = 14f;
            _sfxSource.playOnAwake = false;

            _motorSource = gameObject.AddComponent<AudioSource>();
            _motorSource.spatialBlend = 1f;
            _motorSource.minDistance = 2f;
            _motorSource.maxDistance = 10f;
            _motorSource.loop = true;
            _motorSource.clip = ClawSoundBank.MotorLoop;
            _motorSource.playOnAwake = false;

            if (Refs.DropButtonVisual != null)
            {
                _dropButtonRestPos = Refs.DropButtonVisual.localPosition;
            }

            if (Refs.InteriorLight != null)
            {
                _baseLightIntensity = Refs.InteriorLight.intensity;
            }

            // These handlers are the only way a cycle's outcome reaches this controller, including
            // the end of a session through OnCycleFinished.
            Refs.Claw.OnStateChanged += HandleClawStateChanged;
            Refs.Claw.OnPrizeGrabbed += HandlePrizeGrabbed;
            Refs.Claw.OnPrizeSlipped += HandlePrizeSlipped;
            Refs.Claw.OnCycleFinished += HandleCycleFinished;
            Refs.ChuteSensor.OnPrizeEnteredChute += HandlePrizeEnteredChute;

            Refs.InteractTrigger.onInteract.AddListener(OnPlayerInteract);

            // The pool has to be built first, since SpawnOnePhysicalPrize returns without spawning
            // while the pool is empty.
            BuildTierScrapPool();
            StockInitialPrizes();
        }

        /// <summary>
        /// Releases a player who is still controlling, so their input, camera and visor come back
        /// even if the machine disappears mid-cycle.
        /// </summary>
        private void OnDestroy()
        {
            if (_isLocalControlling)
            {
                ForceExitLocalPlayer();
            }
            if (_darkTex != null) Destroy(_darkTex);
            if (_accentTex != null) Destroy(_accentTex);
        }

        /// <summary>
        /// Keeps spawnable scrap and gives each item an effective value, sorts by that value, then
        /// keeps the tier's slice. With 30 valid items, Low takes 0–10 (ceil of 10.2 is 11,
        /// exclusive), Medium takes 9–20, and High takes 19–29. Neighbouring bands share an item at
        /// each edge.
        /// </summary>
        private void BuildTierScrapPool()
        {
            _tierItemIndices.Clear();
            // With no round or item list the pool stays empty, so no prizes are stocked.
            if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null)
            {
                return;
            }

            List<Item> allItems = StartOfRound.Instance.allItemsList.itemsList;
            var validScrap = new List<(int index, float avgValue)>();

            for (int i = 0; i < allItems.Count; i++)
            {
                Item it = allItems[i];
                if (it == null || !it.isScrap || it.spawnPrefab == null) continue;

                string lowerName = it.itemName != null ? it.itemName.ToLowerInvariant() : "";
                // Matching is by substring of the lowercased name, so any longer name containing
                // one of these is excluded as well.
                if (lowerName.Contains("hive") || lowerName.Contains("body") || lowerName.Contains("corpse") 
                    || lowerName.Contains("shotgun") || lowerName.Contains("knife") || lowerName.Contains("sign")) 
                    continue;

                // Searches inactive children too; an item with no mesh of either kind couldn't be
                // shown as a prize.
                if (it.spawnPrefab.GetComponentInChildren<MeshRenderer>(true) == null && it.spawnPrefab.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
                {
                    continue;
                }

                // The else-if chain applies only the first matching group. An item worth 40–80
                // averages 60; if it falls in the second group it is raised to 95, and in the
                // third it stays 60 under the 82 cap.
                float avgValue = (it.minValue + it.maxValue) * 0.5f;
                // The "ring" test skips names containing "steering", which fall through to the
                // third group instead.
                if (lowerName.Contains("gold bar") || lowerName.Contains("cash register") || lowerName.Contains("wedding ring") 
                    || (lowerName.Contains("ring") && !lowerName.Contains("steering")) || lowerName.Contains("fancy lamp") || lowerName.Contains("painting") 
                    || lowerName.Contains("perfume") || lowerName.Contains("chalice") || lowerName.Contains("golden cup")
                    || lowerName.Contains("apparatus") || lowerName.Contains("zed dog") || lowerName.Contains("ruby"))
                {
                    avgValue = Mathf.Max(avgValue, 190f);
                }
                else if (lowerName.Contains("bottles") || lowerName.Contains("airhorn") || lowerName.Contains("clown horn") 
                         || lowerName.Contains("hairdryer") || lowerName.Contains("brass bell") || lowerName.Contains("toy robot") 
                         || lowerName.Contains("large axle") || lowerName.Contains("v-type") || lowerName.Contains("chemical jug")
                         || lowerName.Contains("magic 7") || lowerName.Contains("laser pointer"))
                {
                    avgValue = Mathf.Clamp(avgValue, 95f, 155f);
                }
                else if (lowerName.Contains("rubber ducky") || lowerName.Contains("whoopie") || lowerName.Contains("soccer") 
                         || lowerName.Contains("ball") || lowerName.Contains("candy") || lowerName.Contains("mug") 
                         || lowerName.Contains("toothpaste") || lowerName.Contains("red soda") || lowerName.Contains("dust pan")
                         || lowerName.Contains("pill bottle") || lowerName.Contains("plastic fish") || lowerName.Contains("cookie") 
                         || lowerName.Contains("egg beater") || lowerName.Contains("hairbrush") || lowerName.Contains("steering"))
                {
                    avgValue = Mathf.Min(avgValue, 82f);
                }
                validScrap.Add((i, avgValue));
            }

            // No valid scrap leaves the pool empty and the tier switch is never reached.
            if (validScrap.Count == 0) return;
            // Ascending order makes each index range a value band, lowest first.
            validScrap.Sort((a, b) => a.avgValue.CompareTo(b.avgValue));

            int totalValid = validScrap.Count;
            int startIdx, endIdx;

            switch (Tier.Tier)
            {
                case ClawTier.Low:
                    startIdx = 0;
                    endIdx = Mathf.Max(1, Mathf.CeilToInt(totalValid * 0.34f));
                    break;
                case ClawTier.Medium:
                    startIdx = Mathf.FloorToInt(totalValid * 0.33f);
                    endIdx = Mathf.Max(startIdx + 1, Mathf.CeilToInt(totalValid * 0.67f));
                    break;
                case ClawTier.High:
                default:
                    startIdx = Mathf.FloorToInt(totalValid * 0.66f);
                    endIdx = totalValid;
                    break;
            }

            // These clamps keep at least one item in every tier. With 1 valid item, High gives
            // start 0 and end 1; with 2, Medium gives 0 to 2.
            startIdx = Mathf.Clamp(startIdx, 0, totalValid - 1);
            endIdx = Mathf.Clamp(endIdx, startIdx + 1, totalValid);

            for (int i = startIdx; i < endIdx; i++)
            {
                _tierItemIndices.Add(validScrap[i].index);
            }
        }

        /// <summary>
        /// The configured count is clamped to 4–24. Passing i as the stack index spreads the prizes
        /// over the three height layers.
        /// </summary>
        private void StockInitialPrizes()
        {
            int prizeCount = Mathf.Clamp(ClawConfig.PrizesPerMachine.Value, 4, 24);
            for (int i = 0; i < prizeCount; i++)
            {
                SpawnOnePhysicalPrize(i);
            }
        }

        /// <summary>
        /// Picks from the pool at random, so duplicates are possible. The prize value is rolled
        /// from the tier's range and doesn't depend on the item's own value. The +1 makes the max
        /// inclusive, because the int Random.Range excludes its upper bound.
        /// </summary>
        private void SpawnOnePhysicalPrize(int stackIndex = 0)
        {
            if (_tierItemIndices.Count == 0 || StartOfRound.Instance == null) return;

            int randomIndex = _tierItemIndices[Random.Range(0, _tierItemIndices.Count)];
            Item scrapData = StartOfRound.Instance.allItemsList.itemsList[randomIndex];
            int rolledValue = Random.Range(Tier.MinPrizeValue, Tier.MaxPrizeValue + 1);

            GameObject prizeObj = new GameObject("ClawPrize_" + scrapData.itemName);
            // False keeps the local position below relative to the container rather than to world
            // space.
            prizeObj.transform.SetParent(Refs.PrizesContainer, false);

            prizeObj.transform.localPosition = PickSafePitSpawnPos(stackIndex);
            prizeObj.transform.localRotation = Random.rotation;

            ClawPrizeItem prizeComp = prizeObj.AddComponent<ClawPrizeItem>();
            prizeComp.Initialize(scrapData, randomIndex, rolledValue, transform, Refs.PitCenterLocal, Refs.PitHalfExtents, Refs.FallbackPrizeMat);
            _stockedPrizes.Add(prizeComp);
        }

        /// <summary>
        /// Tries up to 25 random points, rejecting the corner where lx &lt; -0.06 and lz &lt; 0.04.
        /// About 23% of draws land there (0.42/0.98 × 0.42/0.78), so reaching the fixed point after
        /// 25 tries is very unlikely.
        /// </summary>
        private Vector3 PickSafePitSpawnPos(int stackIndex)
        {
            for (int attempt = 0; attempt < 25; attempt++)
            {
                float lx = Random.Range(-0.48f, 0.50f);
                float lz = Random.Range(-0.38f, 0.40f);
                if (lx < -0.06f && lz < 0.04f) continue;

                // stackIndex % 3 stacks prizes in three height layers 0.11 apart. For example,
                // stackIndex 5 gives layer 2, so y is 1.28 to 1.31.
                float layerHeight = (stackIndex % 3) * 0.11f;
                float ly = 1.06f + layerHeight + Random.Range(0f, 0.03f);
                return new Vector3(lx, ly, lz);
            }
            return new Vector3(0.24f, 1.12f, 0.16f);
        }

        /// <summary>
        /// Only the owning player's client handles the press. Scrap is taken first; credits are
        /// tried only when no eligible scrap is held and the fallback is enabled.
        /// </summary>
        private void OnPlayerInteract(PlayerControllerB player)
        {
            if (player == null || !player.IsOwner) return;
            if (IsOccupied)
            {
                HUDManager.Instance?.DisplayTip("Claw Machine Busy", "Another player is currently using this claw machine.", true, false, "LC_Tip1");
                return;
            }

            if (ClawConfig.FreePlayMode.Value)
            {
                StartLocalPlaySession(player);
                return;
            }

            GrabbableObject heldItem = player.currentlyHeldObjectServer;
            bool canInitiate = false;

            // With PlayCost 100, 30 already paid and held scrap worth 50: 70 is due, so the item
            // is consumed and 80 is broadcast. A next item worth 40 has 20 taken and keeps 20,
            // reaching 100 and starting play.
            if (heldItem != null && heldItem.itemProperties != null && heldItem.itemProperties.isScrap && heldItem.scrapValue > 0)
            {
                int remainingDue = Mathf.Max(0, Tier.PlayCost - _depositedValue);
                
                if (heldItem.scrapValue <= remainingDue)
                {
                    _depositedValue += heldItem.scrapValue;
                    // The whole item is consumed when its value doesn't exceed what is still owed.
                    player.DestroyItemInSlotAndSync(player.currentItemSlot);
                }
                else
                {
                    int leftover = heldItem.scrapValue - remainingDue;
                    _depositedValue += remainingDue;
                    // The item survives with its value reduced by the amount paid, and the new
                    // value is synced to other clients.
                    heldItem.SetScrapValue(leftover);
                    NetworkObject heldNet = heldItem.GetComponent<NetworkObject>();
                    if (heldNet != null)
                    {
                        ClawMachineManager.SendScrapValueUpdate(heldNet.NetworkObjectId, leftover);
                    }
                }

                // Still short of the cost, so the partial total is shared and no session starts.
                if (_depositedValue < Tier.PlayCost)
                {
                    ClawMachineManager.SendMachineDeposit(MachineIndex, _depositedValue);
                    PlaySfx(ClawSoundBank.CoinInsert, 0.85f);
                    _hoverUpdateTimer = 1f; // Immediate visual update on tap
                    return;
                }
                else
                {
                    // Reset before play so the next player starts from zero, and other clients are
                    // told the same.
                    _depositedValue = 0;
                    ClawMachineManager.SendMachineDeposit(MachineIndex, 0);
                    canInitiate = true;
                }
            }
            else if (ClawConfig.AllowCreditsFallback.Value)
            {
                // Checks the local terminal's credit count, then asks for the deduction without
                // waiting for a result before the session starts.
                Terminal terminal = Object.FindObjectOfType<Terminal>();
                if (terminal != null && terminal.groupCredits >= Tier.PlayCost)
                {
                    ClawMachineManager.RequestDeductCredits(Tier.PlayCost);
                    canInitiate = true;
                }
                else
                {
                    HUDManager.Instance?.DisplayTip(Tier.DisplayName ?? "", $"Hold scrap worth at least {Tier.PlayCost} (or have {Tier.PlayCost} terminal credits) to play!", true, false, "LC_Tip1");
                    PlaySfx(ClawSoundBank.LoseBuzzer, 0.7f);
                    return;
                }
            }

            // Reached only with no eligible scrap held and the credits fallback disabled.
            if (!canInitiate)
            {
                HUDManager.Instance?.DisplayTip(Tier.DisplayName ?? "", $"Hold a scrap item worth at least {Tier.PlayCost} loot value to play!", true, false, "LC_Tip1");
                PlaySfx(ClawSoundBank.LoseBuzzer, 0.7f);
                return;
            }

            StartLocalPlaySession(player);
        }

        /// <summary>
        /// Takes over the player for one cycle, then starts the claw aiming and tells other clients
        /// the machine is taken. ForceExitLocalPlayer undoes each of these steps.
        /// </summary>
        private void StartLocalPlaySession(PlayerControllerB player)
        {
            _localPlayer = player;
            _isLocalControlling = true;
            _activeClientId = player.playerClientId;
            _wonThisTurn = false;
            _aimTimer = Tier.AimTimeLimit;
            
            _activeLuckiness = LethalCasinoBridge.GetPlayerLuckiness(_localPlayer);

            _localPlayer.disableMoveInput = true;
            _localPlayer.disableLookInput = true;
            _localPlayer.inSpecialInteractAnimation = true;
            LethalCasinoBridge.SetPlayerGamblingState(_localPlayer, true, $"ClawMachine_{Tier.Tier}");

            if (_localPlayer.localVisor != null)
            {
                _visorWasActive = _localPlayer.localVisor.gameObject.activeSelf;
                _localPlayer.localVisor.gameObject.SetActive(false);
            }

            if (Refs.InteractTrigger != null)
            {
                // With the trigger collider off, the controlling player can't interact again
                // mid-session; exit re-enables it.
                Collider triggerCol = Refs.InteractTrigger.GetComponent<Collider>();
                if (triggerCol != null) triggerCol.enabled = false;
            }

            if (_localPlayer.cursorIcon != null) _localPlayer.cursorIcon.enabled = false;
            if (_localPlayer.cursorTip != null) _localPlayer.cursorTip.text = "";

            // Only the pose is saved here; the camera is moved to the anchor in LateUpdate.
            if (_localPlayer.gameplayCamera != null && Refs.CameraAnchor != null)
            {
                Transform camTransform = _localPlayer.gameplayCamera.transform;
                _savedCamLocalPos = camTransform.localPosition;
                _savedCamLocalRot = camTransform.localRotation;
                _cameraHijacked = true;
            }

            PlaySfx(ClawSoundBank.CoinInsert, 0.9f);
            _statusBanner = "MOVE: [W A S D]   |   DROP CLAW: [SPACE / CLICK]";

            Refs.Claw.BeginAiming(_activeLuckiness);
            ClawMachineManager.SendMachineOccupancy(MachineIndex, _activeClientId);
        }

        /// <summary>
        /// The flag check makes repeat calls return early, so the cycle-end and destroy paths can
        /// both call it. The deposit total isn't touched here.
        /// </summary>
        private void ForceExitLocalPlayer()
        {
            if (!_isLocalControlling) return;
            _isLocalControlling = false;
            // Clearing the id here frees IsOccupied locally before the occupancy broadcast at the
            // end.
            _activeClientId = ulong.MaxValue;

            if (_motorSource != null && _motorSource.isPlaying)
            {
                _motorSource.Stop();
            }

            if (_localPlayer != null)
            {
                if (_cameraHijacked && _localPlayer.gameplayCamera != null)
                {
                    Transform camTransform = _localPlayer.gameplayCamera.transform;
                    camTransform.localPosition = _savedCamLocalPos;
                    camTransform.localRotation = _savedCamLocalRot;
                }

                if (_localPlayer.localVisor != null)
                {
                    _localPlayer.localVisor.gameObject.SetActive(_visorWasActive);
                }

                _localPlayer.disableMoveInput = false;
                _localPlayer.disableLookInput = false;
                _localPlayer.inSpecialInteractAnimation = false;
                LethalCasinoBridge.SetPlayerGamblingState(_localPlayer, false, "");
            }

            if (Refs.InteractTrigger != null)
            {
                Collider triggerCol = Refs.InteractTrigger.GetComponent<Collider>();
                if (triggerCol != null) triggerCol.enabled = true;
            }

            _cameraHijacked = false;
            _localPlayer = null;

            ClawMachineManager.SendMachineOccupancy(MachineIndex, ulong.MaxValue);
        }

        /// <summary>
        /// Hover tips and light flashes run on every client; input and broadcasting run only for
        /// the controlling client. A controlling player who dies or stops being player-controlled
        /// is released at once.
        /// </summary>
        private void Update()
        {
            UpdateHoverTip();
            UpdateLightFlash();

            if (!_isLocalControlling) return;

            if (_localPlayer == null || _localPlayer.isPlayerDead || !_localPlayer.isPlayerControlled)
            {
                ForceExitLocalPlayer();
                return;
            }

            // Luck stops refreshing once the claw leaves Aiming, so the value at drop time is the
            // one used for payout.
            if (Refs.Claw.State == ClawState.Aiming)
            {
                _activeLuckiness = LethalCasinoBridge.GetPlayerLuckiness(_localPlayer);
            }

            HandleLocalInput();
            BroadcastGantryStateIfDue();
        }

        /// <summary>
        /// Runs after all Update calls each frame, putting the camera back on the anchor's world
        /// pose for as long as the session lasts.
        /// </summary>
        private void LateUpdate()
        {
            if (!_isLocalControlling || !_cameraHijacked) return;

            if (_localPlayer != null && _localPlayer.gameplayCamera != null && Refs.CameraAnchor != null)
            {
                _localPlayer.gameplayCamera.transform.SetPositionAndRotation(Refs.CameraAnchor.position, Refs.CameraAnchor.rotation);
            }
        }

        /// <summary>
        /// Reads the keyboard and mouse directly. While aiming, it moves the gantry, tilts the
        /// joystick, drives the motor sound and handles the drop; otherwise it eases the controls
        /// back to rest.
        /// </summary>
        private void HandleLocalInput()
        {
            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (kb == null) return;

            // Escape while aiming drops the claw at once and skips the rest of this frame's input.
            if (kb.escapeKey.wasPressedThisFrame && Refs.Claw.State == ClawState.Aiming)
            {
                Refs.Claw.TriggerDrop();
                return;
            }

            Vector2 moveInput = Vector2.zero;
            if (Refs.Claw.State == ClawState.Aiming)
            {
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) moveInput.x -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) moveInput.x += 1f;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) moveInput.y += 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) moveInput.y -= 1f;
                
                // Diagonals are normalized, so (1, 1) becomes about (0.707, 0.707) and moves no
                // faster than one axis.
                if (moveInput.sqrMagnitude > 1f) moveInput.Normalize();

                Refs.Claw.MoveGantry(moveInput, Time.deltaTime);

                if (Refs.JoystickPivot != null)
                {
                    // Each axis tilts the stick up to 24 degrees; slerping by 16 × deltaTime eases
                    // it toward the target over a few frames.
                    Quaternion targetTilt = Quaternion.Euler(moveInput.y * 24f, 0f, -moveInput.x * 24f);
                    Refs.JoystickPivot.localRotation = Quaternion.Slerp(Refs.JoystickPivot.localRotation, targetTilt, Time.deltaTime * 16f);
                }

                // The motor volume is set only when the sound starts, so changing SoundVolume
                // mid-move takes effect on the next start.
                if (moveInput.sqrMagnitude > 0.01f)
                {
                    if (!_motorSource.isPlaying)
                    {
                        _motorSource.volume = 0.25f * ClawConfig.SoundVolume.Value;
                        _motorSource.Play();
                    }
                }
                else if (_motorSource.isPlaying)
                {
                    _motorSource.Stop();
                }

                _aimTimer -= Time.deltaTime;

                // Check both Spacebar Key OR Mouse Left Click for instant drop trigger
                if (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame || (mouse != null && mouse.leftButton.wasPressedThisFrame) || _aimTimer <= 0f)
                {
                    // Stops the motor and shows the button pressed 1.5 cm down before asking the
                    // claw to drop.
                    if (_motorSource.isPlaying) _motorSource.Stop();
                    
                    if (Refs.DropButtonVisual != null)
                    {
                        Refs.DropButtonVisual.localPosition = _dropButtonRestPos + new Vector3(0f, -0.015f, 0f);
                    }
                    Refs.Claw.TriggerDrop();
                }
            }
            else
            {
                // Once the claw leaves Aiming, the joystick and button ease back to rest at 10 ×
                // deltaTime per frame.
                if (Refs.JoystickPivot != null)
                {
                    Refs.JoystickPivot.localRotation = Quaternion.Slerp(Refs.JoystickPivot.localRotation, Quaternion.identity, Time.deltaTime * 10f);
                }

                if (Refs.DropButtonVisual != null)
                {
                    Refs.DropButtonVisual.localPosition = Vector3.Lerp(Refs.DropButtonVisual.localPosition, _dropButtonRestPos, Time.deltaTime * 10f);
                }
            }
        }

        /// <summary>
        /// Lifting, ReturningToChute and Releasing choose their text by whether the claw holds a
        /// prize at the moment the state changes.
        /// </summary>
        private void HandleClawStateChanged(ClawState state)
        {
            switch (state)
            {
                case ClawState.Descending:
                    _statusBanner = "DROPPING CLAW...";
                    PlaySfx(ClawSoundBank.ClawGrab, 0.55f);
                    break;
                case ClawState.Closing:
                    _statusBanner = "GRABBING...";
                    PlaySfx(ClawSoundBank.ClawGrab, 0.85f);
                    break;
                case ClawState.Lifting:
                    _statusBanner = Refs.Claw.GrabbedPrize != null ? "GOT ONE! LIFTING..." : "MISSED! RETURNING...";
                    break;
                case ClawState.ReturningToChute:
                    _statusBanner = Refs.Claw.GrabbedPrize != null ? "HOLD ON! CARRYING TO CHUTE..." : "RETURNING...";
                    break;
                case ClawState.Releasing:
                    _statusBanner = Refs.Claw.GrabbedPrize != null ? "DROPPING INTO CHUTE!" : "BETTER LUCK NEXT TIME!";
                    break;
            }
        }

        private void HandlePrizeGrabbed(ClawPrizeItem prize)
        {
            PlaySfx(ClawSoundBank.ClawGrab, 1.0f);
        }

        private void HandlePrizeSlipped(ClawPrizeItem prize)
        {
            // Overwrites the state banner, so the slip text stays until the next state change.
            _statusBanner = "OH NO! IT SLIPPED!";
            PlaySfx(ClawSoundBank.PrizeSlip, 0.95f);
        }

        /// <summary>
        /// Payout is max(base, round(base × (1 + luck × multiplier))): base 120, luck 0.5 and
        /// multiplier 0.4 give 144. The outer Max stops a negative luck from paying less than base.
        /// </summary>
        private void HandlePrizeEnteredChute(ClawPrizeItem prize)
        {
            if (prize == null) return;

            _wonThisTurn = true;
            _lightFlashTimer = 2.6f;
            PlaySfx(ClawSoundBank.WinFanfare, 1.0f);

            int finalPayout = Mathf.Max(prize.BasePrizeValue, Mathf.RoundToInt(prize.BasePrizeValue * (1f + (_activeLuckiness * ClawConfig.LuckyPipeValueMultiplier.Value))));
            string itemName = prize.ScrapItem != null ? prize.ScrapItem.itemName : "Scrap Prize";

            _statusBanner = $"WINNER!! {itemName} ({finalPayout} CR)!";
            
            // Only the controlling client requests the spawn, so clients that only watch don't add
            // one of their own.
            if (_isLocalControlling)
            {
                HUDManager.Instance?.DisplayTip("CLAW WIN", $"You won {itemName} worth {finalPayout} credits!", false, false, "LC_Tip1");
                ClawMachineManager.RequestSpawnWonScrap(MachineIndex, prize.ItemListIndex, finalPayout, Refs.PrizePickupSpawnPoint.position, transform.position.y);
            }

            // The replacement gets a stack index of 0–3 (exclusive upper bound), and 3 % 3 is 0,
            // so the lowest layer is twice as likely as the others.
            _stockedPrizes.Remove(prize);
            Destroy(prize.gameObject);
            SpawnOnePhysicalPrize(Random.Range(0, 4));
        }

        /// <summary>
        /// The buzzer plays only if no prize reached the chute this cycle; a controlling player is
        /// always released at the end.
        /// </summary>
        private void HandleCycleFinished()
        {
            if (_isLocalControlling && !_wonThisTurn)
            {
                PlaySfx(ClawSoundBank.LoseBuzzer, 0.75f);
            }
            
            if (_isLocalControlling)
            {
                ForceExitLocalPlayer();
            }
        }

        /// <summary>
        /// Refreshes the prompt at most every 0.25 s. With PlayCost 100 and nothing deposited,
        /// scrap worth 150 shows "Play" and scrap worth 60 shows "+60 / 100".
        /// </summary>
        private void UpdateHoverTip()
        {
            _hoverUpdateTimer += Time.deltaTime;
            if (_hoverUpdateTimer < 0.25f || Refs.InteractTrigger == null) return;
            _hoverUpdateTimer = 0f;

            // Shown to every client, including the one playing, whenever an id is set.
            if (IsOccupied)
            {
                Refs.InteractTrigger.hoverTip = "Claw Machine (In Use)";
                return;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null) return;

            if (ClawConfig.FreePlayMode.Value)
            {
                Refs.InteractTrigger.hoverTip = "Play Claw Machine (FREE PLAY) : [E]";
                return;
            }

            GrabbableObject heldItem = localPlayer.currentlyHeldObjectServer;
            int remainingDue = Mathf.Max(0, Tier.PlayCost - _depositedValue);

            if (heldItem != null && heldItem.itemProperties != null && heldItem.itemProperties.isScrap && heldItem.scrapValue > 0)
            {
                // Once anything has been paid, progress is shown whether or not the held item
                // would complete it.
                if (_depositedValue > 0)
                {
                    Refs.InteractTrigger.hoverTip = $"Insert {heldItem.itemProperties.itemName} ({_depositedValue}/{Tier.PlayCost} inserted) : [E]";
                }
                else if (heldItem.scrapValue >= remainingDue)
                {
                    Refs.InteractTrigger.hoverTip = "Play Claw Machine : [E]";
                }
                else
                {
                    Refs.InteractTrigger.hoverTip = $"Insert {heldItem.itemProperties.itemName} (+{heldItem.scrapValue} / {Tier.PlayCost}) : [E]";
                }
            }
            else if (ClawConfig.AllowCreditsFallback.Value)
            {
                // Shown whenever no eligible scrap is held, without checking that the terminal has
                // enough credits.
                Refs.InteractTrigger.hoverTip = $"Play ({Tier.PlayCost} Credits) : [E]";
            }
            else
            {
                if (_depositedValue > 0)
                {
                    Refs.InteractTrigger.hoverTip = $"Insert scrap/chips ({_depositedValue}/{Tier.PlayCost})";
                }
                else
                {
                    Refs.InteractTrigger.hoverTip = "This game requires scrap!";
                }
            }
        }

        /// <summary>
        /// Blink swings 0 to 1 at 22 rad/s, about 3.5 flashes per second, moving intensity between
        /// base and 2.6 × base until the timer runs out.
        /// </summary>
        private void UpdateLightFlash()
        {
            if (Refs.InteriorLight == null) return;

            if (_lightFlashTimer > 0f)
            {
                _lightFlashTimer -= Time.deltaTime;
                float blink = 0.5f + 0.5f * Mathf.Sin(Time.time * 22f);
                Refs.InteriorLight.intensity = Mathf.Lerp(_baseLightIntensity, _baseLightIntensity * 2.6f, blink);
            }
            else
            {
                Refs.InteriorLight.intensity = _baseLightIntensity;
            }
        }

        /// <summary>
        /// Sends the gantry pose about every 0.065 s; the state is sent as a byte, and
        /// ApplyRemoteClawState casts it back.
        /// </summary>
        private void BroadcastGantryStateIfDue()
        {
            _netSyncTimer += Time.deltaTime;
            if (_netSyncTimer < 0.065f) return;
            _netSyncTimer = 0f;

            Vector2 cxz = Refs.Claw.CurrentXZ;
            ClawMachineManager.SendClawMirrorState(MachineIndex, cxz.x, cxz.y, Refs.Claw.CurrentCableLength, Refs.Claw.ProngOpenAngle, (byte)Refs.Claw.State);
        }

        /// <summary>
        /// True when that client is playing here and the item is one this tier stocks, as for any
        /// prize of theirs that reaches the chute.
        /// </summary>
        public bool CanAwardPrize(ulong clientId, int itemListIndex) => _activeClientId == clientId && _tierItemIndices.Contains(itemListIndex);

        /// <summary>
        /// Ignored while this client is playing, so a remote message can't overwrite its own id;
        /// ulong.MaxValue frees the machine.
        /// </summary>
        public void ApplyRemoteOccupancy(ulong clientId)
        {
            if (_isLocalControlling) return;
            _activeClientId = clientId;
        }

        /// <summary>
        /// Applied even while this client is playing, unlike the occupancy and claw mirrors.
        /// </summary>
        public void ApplyRemoteDeposit(int deposited)
        {
            _depositedValue = deposited;
            _hoverUpdateTimer = 1f; // Force immediate visual hover tip sweep
        }

        /// <summary>
        /// The controlling client drives the claw itself, so incoming mirror state is dropped here.
        /// </summary>
        public void ApplyRemoteClawState(float x, float z, float cableLen, float prongAngle, byte stateByte)
        {
            if (_isLocalControlling) return;
            Refs.Claw.ApplyNetworkMirror(x, z, cableLen, prongAngle, (ClawState)stateByte);
        }

        /// <summary>
        /// Scale 0.85 with SoundVolume 1.5 gives 1.275, which is clamped to 1.
        /// </summary>
        private void PlaySfx(AudioClip clip, float scale)
        {
            if (_sfxSource == null || clip == null) return;
            _sfxSource.PlayOneShot(clip, Mathf.Clamp01(scale * ClawConfig.SoundVolume.Value));
        }

        /// <summary>
        /// Called from OnGUI, the only place GUI.skin can be read, and builds everything on the
        /// first call only.
        /// </summary>
        private void EnsureGuiStyles()
        {
            if (_panelStyle != null) return;

            _darkTex = MakeColorTex(new Color(0.05f, 0.06f, 0.09f, 0.84f));
            // The timer bar's fill takes the tier's glow color.
            _accentTex = MakeColorTex(Tier.GlowColor);

            _panelStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = _darkTex }
            };

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.Lerp(Color.white, Tier.GlowColor, 0.4f) }
            };

            _subStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };

            _luckStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.35f, 1f, 0.55f) }
            };
        }

        /// <summary>
        /// Apply uploads the single pixel to the GPU; without it the color set above wouldn't be
        /// used.
        /// </summary>
        private static Texture2D MakeColorTex(Color c)
        {
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Draws only for the controlling client while aiming. AimTimeLimit 10 with 2.5 s left
        /// gives 0.25, so 412 × 0.25 = 103 px of fill; the divisor is floored at 1.
        /// </summary>
        private void OnGUI()
        {
            if (!_isLocalControlling || Refs.Claw.State != ClawState.Aiming) return;
            EnsureGuiStyles();

            float barW = 420f;
            float barH = 16f;
            float x = (Screen.width - barW) * 0.5f;
            float y = 28f;

            GUI.Box(new Rect(x, y, barW, barH), GUIContent.none, _panelStyle);

            float normTime = Mathf.Clamp01(_aimTimer / Mathf.Max(1f, Tier.AimTimeLimit));
            GUI.DrawTexture(new Rect(x + 4, y + 4, (barW - 8) * normTime, barH - 8), _accentTex);
        }
    }
}
