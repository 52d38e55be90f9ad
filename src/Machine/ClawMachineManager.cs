/*
 * Spawns three claw machines in a row from a configured position and relays their play over
 * Netcode for GameObjects named messages. SpawnAllMachinesOnCompanyMoon registers the handlers,
 * builds each machine through ClawMachineBuilder and keeps its controller in a static list. A
 * machine's position in that list is the machine index every message carries, so all peers must
 * build the list in the same order. Each Send or Request method writes a fixed field order that
 * its matching OnReceive handler reads back. A host acts on a message or broadcasts it to
 * everyone, while a client sends it to the host, which checks some messages and relays them. Won
 * prizes are spawned only on the server, shrunk and given a value, then made to drop into the
 * pickup bay by a short-lived ClawDispensedScrapFixer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using GameNetcodeStuff;
using LethalClawMachine.Integration;

namespace LethalClawMachine.Machine
{
    /// <summary>
    /// Manages the 3 Claw Machine tier variants on the Company Moon:
    /// LOW TIER CLAW / MEDIUM TIER CLAW / HIGH TIER CLAW.
    /// </summary>
    public static class ClawMachineManager
    {
        /// <summary>
        /// A machine's position in this list is the machine index used by every network message and
        /// by ClawMachineController.Initialize: 0 is Low, 1 Medium and 2 High, in the order
        /// SpawnAllMachinesOnCompanyMoon adds them. Entries become Unity-null once their objects
        /// are destroyed, which is why every reader checks the entry before using it.
        /// </summary>
        private static readonly List<ClawMachineController> _machines = new List<ClawMachineController>();
        /// <summary>
        /// Read-only view over the same list, so callers see adds and clears without being able to
        /// change the list.
        /// </summary>
        public static IReadOnlyList<ClawMachineController> Machines => _machines;

        /// <summary>
        /// Netcode routes named messages by these strings, so they must match on every peer; each
        /// one pairs with one OnReceive handler registered below.
        /// </summary>
        private const string MsgSpawnWonScrap = "LethalClawMachine_SpawnWonScrap";
        private const string MsgSyncScrapValue = "LethalClawMachine_SyncScrapValue";
        private const string MsgDeductCredits = "LethalClawMachine_DeductCredits";
        private const string MsgOccupancy = "LethalClawMachine_Occupancy";
        private const string MsgClawMirror = "LethalClawMachine_ClawMirror";
        private const string MsgDeposit = "LethalClawMachine_Deposit";

        /// <summary>
        /// Set only after all six handlers are registered, so a call made before NetworkManager
        /// exists leaves it false and a later call tries again.
        /// </summary>
        private static bool _handlersRegistered;

        // ─────────────────────────────────────────────────────────────────────
        // Multiplayer support: custom messaging over Netcode.NetworkManager
        // ─────────────────────────────────────────────────────────────────────
        public static void RegisterNetworkHandlers()
        {
            if (_handlersRegistered) return;
            // With no NetworkManager or messaging manager there is nothing to register on;
            // returning here keeps the flag false for a retry.
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.CustomMessagingManager == null) return;

            var mgr = NetworkManager.Singleton.CustomMessagingManager;
            mgr.RegisterNamedMessageHandler(MsgSpawnWonScrap, OnReceiveSpawnWonScrap);
            mgr.RegisterNamedMessageHandler(MsgSyncScrapValue, OnReceiveSyncScrapValue);
            mgr.RegisterNamedMessageHandler(MsgDeductCredits, OnReceiveDeductCredits);
            mgr.RegisterNamedMessageHandler(MsgOccupancy, OnReceiveOccupancy);
            mgr.RegisterNamedMessageHandler(MsgClawMirror, OnReceiveClawMirror);
            mgr.RegisterNamedMessageHandler(MsgDeposit, OnReceiveDeposit);

            _handlersRegistered = true;
            Plugin.Log.LogInfo("Registered Claw Machine multiplayer network handlers.");
        }

        /// <summary>
        /// Clears the flag even when the manager is already gone, so the next
        /// RegisterNetworkHandlers call registers the handlers afresh.
        /// </summary>
        public static void UnregisterNetworkHandlers()
        {
            if (!_handlersRegistered) return;
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.CustomMessagingManager != null)
            {
                var mgr = NetworkManager.Singleton.CustomMessagingManager;
                mgr.UnregisterNamedMessageHandler(MsgSpawnWonScrap);
                mgr.UnregisterNamedMessageHandler(MsgSyncScrapValue);
                mgr.UnregisterNamedMessageHandler(MsgDeductCredits);
                mgr.UnregisterNamedMessageHandler(MsgOccupancy);
                mgr.UnregisterNamedMessageHandler(MsgClawMirror);
                mgr.UnregisterNamedMessageHandler(MsgDeposit);
            }
            _handlersRegistered = false;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Spawning logic
        // ─────────────────────────────────────────────────────────────────────
        public static void SpawnAllMachinesOnCompanyMoon()
        {
            // Prevent duplicate spawn if machines exist and aren't destroyed
            if (_machines.Count > 0 && _machines[0] != null)
                return;

            // Reached when the list is empty or its first entry was destroyed (Unity's null check
            // is true for destroyed objects); despawning first drops stale entries so indices
            // restart at 0.
            DespawnAllMachines();
            // Handlers are registered before the skip check below, so they are in place even when
            // no machines get built; the receivers then ignore every index.
            RegisterNetworkHandlers();

            if (!LethalCasinoBridge.IsLethalCasinoInstalled && !ClawConfig.SpawnWithoutLethalCasino.Value)
            {
                Plugin.Log.LogInfo("Skipping claw machine spawn because LethalCasino is not installed and SpawnWithoutLethalCasino is false.");
                return;
            }

            Vector3 basePos = new Vector3(
                ClawConfig.SpawnPosX.Value,
                ClawConfig.SpawnPosY.Value,
                ClawConfig.SpawnPosZ.Value
            );

            Quaternion rotation = Quaternion.Euler(0f, ClawConfig.SpawnRotationY.Value, 0f);
            Vector3 rightDir = rotation * Vector3.right;

            // Held to 1.55–4.0 units; for example, a configured 5 becomes 4, giving offsets of -4,
            // 0 and +4 along the rotated right axis.
            float spacing = Mathf.Clamp(ClawConfig.MachineSpacing.Value, 1.55f, 4.0f);

            // Spawn Low, Medium, and High tier machines standing in a line
            ClawTier[] tiers = { ClawTier.Low, ClawTier.Medium, ClawTier.High };
            // Low sits to the left of basePos, Medium on it and High to the right; the offsets run
            // along rightDir, so the whole row turns with SpawnRotationY.
            float[] offsets = { -spacing, 0f, spacing };

            for (int i = 0; i < tiers.Length; i++)
            {
                Vector3 pos = basePos + (rightDir * offsets[i]);

                if (ClawConfig.SnapToGround.Value)
                {
                    pos = SnapPositionToGround(pos);
                }

                ClawTierSettings settings = ClawConfig.GetTierSettings(tiers[i]);
                // The loop index i becomes the machine index given to both the builder and the
                // controller, and it matches the entry's position in _machines.
                BuiltClawMachineRefs refs = ClawMachineBuilder.Build(i, settings, pos, rotation);

                // The controller sits on the built root, so destroying its gameObject in
                // DespawnAllMachines removes the whole machine.
                ClawMachineController ctrl = refs.Root.AddComponent<ClawMachineController>();
                ctrl.Initialize(i, settings, refs);
                _machines.Add(ctrl);
            }

            Plugin.Log.LogInfo($"Spawned 3 Claw Machines (Low / Medium / High) outside LethalCasino at {basePos} " +
                               $"(LethalCasino detected: {LethalCasinoBridge.IsLethalCasinoInstalled}).");
        }

        /// <summary>
        /// Casts a 3-unit ray down from 0.6 above the point, so ground from 0.6 above to 2.4 below
        /// the configured height is found. The ray hits every layer and ignores triggers; with no
        /// hit, the position comes back unchanged.
        /// </summary>
        private static Vector3 SnapPositionToGround(Vector3 pos)
        {
            Vector3 rayOrigin = pos + Vector3.up * 0.6f;
            if (UnityEngine.Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, 3.0f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Only the height changes; X and Z keep the row layout.
                pos.y = hit.point.y;
            }
            return pos;
        }

        public static void DespawnAllMachines()
        {
            for (int i = 0; i < _machines.Count; i++)
            {
                if (_machines[i] != null && _machines[i].gameObject != null)
                    UnityEngine.Object.Destroy(_machines[i].gameObject);
            }
            // Also removes entries that were already destroyed. Unity's Destroy takes effect at
            // the end of the frame, but the list is emptied at once.
            _machines.Clear();
        }

        // ─────────────────────────────────────────────────────────────────────
        // NETWORK SYNC: Server & Client network synchronization handlers
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Called by client or server to request spawning a won scrap item.
        /// If host: spawns directly. If client: sends a message to the host.
        /// </summary>
        public static void RequestSpawnWonScrap(int machineIndex, int itemListIndex, int scrapValue, Vector3 spawnPos, float machineFloorY)
        {
            // Without an active session nothing is spawned, not even on the local peer, because
            // ServerSpawnScrap spawns a NetworkObject.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;

            if (NetworkManager.Singleton.IsServer)
            {
                // On the host, the given spawnPos and machineFloorY are used as they are.
                ServerSpawnScrap(itemListIndex, scrapValue, spawnPos, machineFloorY);
                return;
            }

            // The five fields take 28 bytes, which fits the 64-byte buffer; OnReceiveSpawnWonScrap
            // must read them in this same order.
            using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
            {
                writer.WriteValueSafe(machineIndex);
                writer.WriteValueSafe(itemListIndex);
                writer.WriteValueSafe(scrapValue);
                writer.WriteValueSafe(spawnPos);
                writer.WriteValueSafe(machineFloorY);

                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                    MsgSpawnWonScrap,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.Reliable
                );
            }
        }

        private static void OnReceiveSpawnWonScrap(ulong senderClientId, FastBufferReader reader)
        {
            // Runs only on the server, for a spawn request from a client.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            // Reads in the writer's order. spawnPos and machineFloorY are read only to move the
            // reader along, because the server uses the machine's own pickup point and height
            // instead.
            reader.ReadValueSafe(out int machineIndex);
            reader.ReadValueSafe(out int itemListIndex);
            reader.ReadValueSafe(out int scrapValue);
            reader.ReadValueSafe(out Vector3 spawnPos);
            reader.ReadValueSafe(out float machineFloorY);

            // Only the client playing that machine wins, only scrap that its tier stocks, and the
            // prize comes out of that machine's own pickup bay.
            if (machineIndex < 0 || machineIndex >= _machines.Count || _machines[machineIndex] == null
                || !_machines[machineIndex].CanAwardPrize(senderClientId, itemListIndex)) return;
            ClawMachineController machine = _machines[machineIndex];

            // Server cheat validation: clamp value to max allowed (2000)
            scrapValue = Mathf.Clamp(scrapValue, 1, 2000);

            // A request for 5000 arrives here as 2000 and one for 0 as 1. The position and floor
            // height come from the machine at the validated index, not from the message.
            ServerSpawnScrap(itemListIndex, scrapValue, machine.Refs.PrizePickupSpawnPoint.position, machine.transform.position.y);
        }

        private static void ServerSpawnScrap(int itemListIndex, int scrapValue, Vector3 spawnPos, float machineFloorY)
        {
            // itemListIndex points into the shared allItemsList, so host and clients must agree on
            // that list. An index out of range, or an item with no prefab, spawns nothing.
            if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null) return;

            List<Item> allItems = StartOfRound.Instance.allItemsList.itemsList;
            if (itemListIndex < 0 || itemListIndex >= allItems.Count)
            {
                return;
            }

            Item scrapItem = allItems[itemListIndex];
            if (scrapItem == null || scrapItem.spawnPrefab == null) return;

            // The prize is shrunk to 48% size. The same factor scales its weight in
            // ConfigureMiniatureItemProps and is sent to clients so they shrink their copy too.
            const float miniatureScale = 0.48f;
            float spawnY = machineFloorY + 0.04f;
            // The landing point is jittered by up to 0.26 in X and Z around spawnPos. It is lifted
            // 0.04 plus the scaled verticalOffset held to 0.02–0.12: a verticalOffset of 0.1 gives
            // 0.048, so the item rests 0.088 above the floor, while 0.5 gives 0.24, capped to
            // 0.12.
            Vector3 landingPos = new Vector3(
                spawnPos.x + UnityEngine.Random.Range(-0.26f, 0.26f),
                spawnY + Mathf.Clamp(scrapItem.verticalOffset * miniatureScale, 0.02f, 0.12f),
                spawnPos.z + UnityEngine.Random.Range(-0.26f, 0.26f));

            // The prize appears at spawnPos itself; the fixer later makes it fall from here to
            // landingPos.
            GameObject spawned = UnityEngine.Object.Instantiate(scrapItem.spawnPrefab, spawnPos, Quaternion.identity);
            // Scale is applied on the host before Spawn; clients get it through the scrap-value
            // message instead.
            spawned.transform.localScale *= miniatureScale;

            GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
            NetworkObject netObj = spawned.GetComponent<NetworkObject>();

            if (grabbable != null)
            {
                grabbable.SetScrapValue(scrapValue);
                ConfigureMiniatureItemProps(grabbable, miniatureScale);

                // The fixer sets the fall one frame later and carries the won value for gift box
                // contents.
                var fixer = spawned.AddComponent<ClawDispensedScrapFixer>();
                fixer.StartPos = spawnPos;
                fixer.TargetPos = landingPos;
                fixer.WonScrapValue = scrapValue;
            }

            if (netObj != null)
            {
                // Spawn comes before the sync message so the object has a NetworkObjectId for
                // clients to look up; destroyWithScene false keeps the prize when its scene
                // unloads.
                netObj.Spawn(destroyWithScene: false);
                SendScrapValueUpdate(netObj.NetworkObjectId, scrapValue, miniatureScale, landingPos);
            }

            Plugin.Log.LogInfo($"Spawned miniature won claw prize: {scrapItem.itemName} (value: {scrapValue}) landing at {landingPos}");
        }

        private static void ConfigureMiniatureItemProps(GrabbableObject grabbable, float scaleMultiplier)
        {
            // Items that are two-handed or weigh more than 1.001 get their own copy of
            // itemProperties, because that Item asset is shared by every instance of the type.
            // Other items keep the shared asset untouched.
            if (grabbable == null || grabbable.itemProperties == null) return;

            bool needsClone = grabbable.itemProperties.twoHanded || grabbable.itemProperties.twoHandedAnimation;
            bool hasCustomWeight = grabbable.itemProperties.weight > 1.001f;

            if (needsClone || hasCustomWeight)
            {
                // Instantiate on a ScriptableObject makes a copy, so the changes below affect only
                // this prize.
                Item localProps = UnityEngine.Object.Instantiate(grabbable.itemProperties);
                localProps.name = grabbable.itemProperties.name + "_MiniClaw";
                localProps.twoHanded = false;
                localProps.twoHandedAnimation = false;

                if (hasCustomWeight)
                {
                    // Only the part above 1 is scaled: weight 1.2 with scale 0.48 gives 0.2 × 0.48
                    // = 0.096, so the weight becomes 1.096. The scale is held to 0.1–1, so this
                    // step can only lower the weight.
                    float weightAdj = (localProps.weight - 1f) * Mathf.Clamp(scaleMultiplier, 0.1f, 1.0f);
                    localProps.weight = 1f + weightAdj;
                }

                grabbable.itemProperties = localProps;
            }
        }

        /// <summary>
        /// Synchronizes the scrap value, miniature scale and landing position of a GrabbableObject across all clients.
        /// If host: sends to all clients. If client: request to host to broadcast.
        /// </summary>
        public static void SendScrapValueUpdate(ulong networkObjectId, int newScrapValue, float scaleMultiplier = 0f, Vector3 landingPos = default)
        {
            // The default scale of 0 and the zero landing position tell receivers to change only
            // the value: they skip scaling at 0.05 or less and skip the fall at Vector3.zero.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;

            // The four fields take 28 bytes and are read back in this same order by
            // OnReceiveSyncScrapValue.
            using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
            {
                writer.WriteValueSafe(networkObjectId);
                writer.WriteValueSafe(newScrapValue);
                writer.WriteValueSafe(scaleMultiplier);
                writer.WriteValueSafe(landingPos);

                if (NetworkManager.Singleton.IsServer)
                {
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(
                        MsgSyncScrapValue,
                        writer,
                        NetworkDelivery.Reliable
                    );
                }
                else
                {
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                        MsgSyncScrapValue,
                        NetworkManager.ServerClientId,
                        writer,
                        NetworkDelivery.Reliable
                    );
                }
            }
        }

        private static void OnReceiveSyncScrapValue(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out int newScrapValue);
            reader.ReadValueSafe(out float scaleMultiplier);
            reader.ReadValueSafe(out Vector3 landingPos);

            // Only a client's message reaching the host is checked. It is dropped unless that
            // client's own player holds the object and the value does not rise, as
            // IsClientPaymentRemainder tests.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && senderClientId != NetworkManager.ServerClientId
                && !IsClientPaymentRemainder(senderClientId, networkObjectId, newScrapValue)) return;

            // Objects not spawned on this peer are skipped here, but a host still relays the
            // update below.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject netObj))
            {
                GrabbableObject grabbable = netObj.GetComponent<GrabbableObject>();
                if (grabbable != null)
                {
                    grabbable.SetScrapValue(newScrapValue);
                }

                // Apply miniature scale and fall trajectory on remote clients
                if (scaleMultiplier > 0.05f && !NetworkManager.Singleton.IsServer)
                {
                    // The IsServer guard keeps the host, which already scaled the object in
                    // ServerSpawnScrap, from shrinking it a second time.
                    netObj.transform.localScale *= scaleMultiplier;
                    if (grabbable != null)
                    {
                        ConfigureMiniatureItemProps(grabbable, scaleMultiplier);
                    }

                    if (landingPos != Vector3.zero)
                    {
                        var fixer = netObj.gameObject.AddComponent<ClawDispensedScrapFixer>();
                        // The fall starts from wherever the object is on this client when the
                        // message arrives. WonScrapValue stays 0 here, which does not matter
                        // because gift contents are filled only on the server.
                        fixer.StartPos = netObj.transform.position;
                        fixer.TargetPos = landingPos;
                    }
                }
            }

            // Host broadcasts it to all other clients if it came from a client
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && senderClientId != NetworkManager.ServerClientId)
            {
                // SendNamedMessageToAll reaches every connected client, including the one that
                // sent the original message.
                SendScrapValueUpdate(networkObjectId, newScrapValue, scaleMultiplier, landingPos);
            }
        }

        /// <summary>
        /// A client changes a value only by paying with scrap that its own player holds, which
        /// lowers the value and leaves at least 1.
        /// </summary>
        private static bool IsClientPaymentRemainder(ulong senderClientId, ulong networkObjectId, int newScrapValue)
        {
            // Unknown ids fail. An item worth 80 lets its holder set any value from 1 to 80; a
            // value of 0 or 81, or an item held by another player, is refused.
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject netObj)) return false;
            GrabbableObject held = netObj.GetComponent<GrabbableObject>();
            return held != null && held.playerHeldBy != null && held.playerHeldBy.playerClientId == senderClientId
                && newScrapValue >= 1 && newScrapValue <= held.scrapValue;
        }

        /// <summary>
        /// Safely requests Terminal credit deduction on host.
        /// </summary>
        public static void RequestDeductCredits(int amount)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;

            // The host deducts directly; a client sends the amount to the host as a 4-byte
            // message.
            if (NetworkManager.Singleton.IsServer)
            {
                ServerDeductCredits(amount);
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(amount);
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                    MsgDeductCredits,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.Reliable
                );
            }
        }

        private static void OnReceiveDeductCredits(ulong senderClientId, FastBufferReader reader)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            reader.ReadValueSafe(out int amount);
            // Zero or negative amounts from clients are dropped, so this message cannot add
            // credits.
            if (amount <= 0) return;
            ServerDeductCredits(amount);
        }

        private static void ServerDeductCredits(int amount)
        {
            // Uses the first Terminal found in the scene; when there is none, nothing is deducted.
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null) return;

            // Floors at zero: 30 credits minus 50 becomes 0, not -20.
            int newCredits = Mathf.Max(0, terminal.groupCredits - amount);

            // The current dropship item count is passed back unchanged, so only the credits
            // differ.
            terminal.SyncGroupCreditsServerRpc(newCredits, terminal.numberOfItemsInDropship);
        }

        /// <summary>
        /// Broadcasts occupancy state to sync across all clients.
        /// </summary>
        public static void SendMachineOccupancy(int machineIndex, ulong occupantClientId)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;

            // An int and a ulong take 12 bytes in the 32-byte buffer and are read back in this
            // order by OnReceiveOccupancy.
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(machineIndex);
                writer.WriteValueSafe(occupantClientId);

                // The host broadcasts to all clients; a client goes through the host, which
                // applies the change and relays it.
                if (NetworkManager.Singleton.IsServer)
                {
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(
                        MsgOccupancy,
                        writer,
                        NetworkDelivery.Reliable
                    );
                }
                else
                {
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                        MsgOccupancy,
                        NetworkManager.ServerClientId,
                        writer,
                        NetworkDelivery.Reliable
                    );
                }
            }
        }

        private static void OnReceiveOccupancy(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int machineIndex);
            reader.ReadValueSafe(out ulong occupantClientId);

            // Indices outside the list, or ones naming a destroyed machine, are not applied on
            // this peer.
            if (machineIndex >= 0 && machineIndex < _machines.Count && _machines[machineIndex] != null)
            {
                _machines[machineIndex].ApplyRemoteOccupancy(occupantClientId);
            }

            // Rebroadcast to others if received from a client
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && senderClientId != NetworkManager.ServerClientId)
            {
                // The host applied the change above before relaying it, so the relay serves only
                // the other clients.
                SendMachineOccupancy(machineIndex, occupantClientId);
            }
        }

        /// <summary>
        /// Broadcasts crane claw state (X, Z, CableLen, ProngAngle, State).
        /// </summary>
        public static void SendClawMirrorState(int machineIndex, float x, float z, float cableLen, float prongAngle, byte state)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;

            // An int, four floats and a byte take 21 bytes and are read in the same order by
            // OnReceiveClawMirror.
            using (FastBufferWriter writer = new FastBufferWriter(48, Allocator.Temp))
            {
                writer.WriteValueSafe(machineIndex);
                writer.WriteValueSafe(x);
                writer.WriteValueSafe(z);
                writer.WriteValueSafe(cableLen);
                writer.WriteValueSafe(prongAngle);
                writer.WriteValueSafe(state);

                // Unreliable delivery can drop packets. Each packet carries the full claw state,
                // so the next one replaces any that was lost.
                if (NetworkManager.Singleton.IsServer)
                {
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(
                        MsgClawMirror,
                        writer,
                        NetworkDelivery.Unreliable
                    );
                }
                else
                {
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                        MsgClawMirror,
                        NetworkManager.ServerClientId,
                        writer,
                        NetworkDelivery.Unreliable
                    );
                }
            }
        }

        private static void OnReceiveClawMirror(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int machineIndex);
            reader.ReadValueSafe(out float x);
            reader.ReadValueSafe(out float z);
            reader.ReadValueSafe(out float cableLen);
            reader.ReadValueSafe(out float prongAngle);
            reader.ReadValueSafe(out byte state);

            // On the host, a client's claw state is applied here and then relayed to everyone with
            // the same unreliable delivery.
            if (machineIndex >= 0 && machineIndex < _machines.Count && _machines[machineIndex] != null)
            {
                _machines[machineIndex].ApplyRemoteClawState(x, z, cableLen, prongAngle, state);
            }

            // Rebroadcast unreliable mirrors from clients for immediate visual sync
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && senderClientId != NetworkManager.ServerClientId)
            {
                SendClawMirrorState(machineIndex, x, z, cableLen, prongAngle, state);
            }
        }

        /// <summary>
        /// Relays a machine deposit to the other players.
        /// </summary>
        public static void SendMachineDeposit(int machineIndex, int depositedValue)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;

            // Two ints take 8 bytes and are read back by OnReceiveDeposit in this order.
            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(machineIndex);
                writer.WriteValueSafe(depositedValue);

                if (NetworkManager.Singleton.IsServer)
                {
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(
                        MsgDeposit,
                        writer,
                        NetworkDelivery.Reliable
                    );
                }
                else
                {
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                        MsgDeposit,
                        NetworkManager.ServerClientId,
                        writer,
                        NetworkDelivery.Reliable
                    );
                }
            }
        }

        private static void OnReceiveDeposit(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int machineIndex);
            reader.ReadValueSafe(out int depositedValue);

            // Deposits for unknown or destroyed machines are not applied, though a host still
            // relays them below.
            if (machineIndex >= 0 && machineIndex < _machines.Count && _machines[machineIndex] != null)
            {
                _machines[machineIndex].ApplyRemoteDeposit(depositedValue);
            }

            // Rebroadcast to others if received from a client
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && senderClientId != NetworkManager.ServerClientId)
            {
                SendMachineDeposit(machineIndex, depositedValue);
            }
        }
    }

    /// <summary>
    /// Re-applies the fall start and target floor positions after the first frames
    /// so the dispensed miniature scrap falls to its landing position.
    /// Also writes authoritative GiftBoxItem contents on host.
    /// </summary>
    internal class ClawDispensedScrapFixer : MonoBehaviour
    {
        /// <summary>
        /// Where the fall begins: the pickup spawn point on the host, or the object's position when
        /// the sync message arrives on a client.
        /// </summary>
        public Vector3 StartPos;
        /// <summary>
        /// Floor point where the fall ends.
        /// </summary>
        public Vector3 TargetPos;
        /// <summary>
        /// The won prize value, set only on the host; it is the lower bound for gift box contents.
        /// </summary>
        public int WonScrapValue;

        /// <summary>
        /// Counts LateUpdate calls so the fall is written on the second one.
        /// </summary>
        private int _framesWaited;

        private void LateUpdate()
        {
            _framesWaited++;
            // The first LateUpdate only counts. The second writes the fall and then removes the
            // component, so the work happens exactly once.
            if (_framesWaited < 2)
            {
                return;
            }

            GrabbableObject obj = GetComponent<GrabbableObject>();
            // A prize that is already held is left alone; the fall is restarted only for a loose
            // item.
            if (obj != null && !obj.isHeld)
            {
                obj.startFallingPosition = StartPos;
                obj.targetFloorPosition = TargetPos;
                // Resetting fallTime and the ground flags makes the item play its fall again, from
                // StartPos to TargetPos.
                obj.fallTime = 0f;
                obj.hasHitGround = false;
                obj.reachedFloorTarget = false;
            }

            // If this is the server, populate the won GiftBoxItem contents
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                GiftBoxItem gift = GetComponent<GiftBoxItem>();
                if (gift != null)
                {
                    PopulateGiftBoxContents(gift, WonScrapValue);
                }
            }

            // The component is removed in every case: held or loose, on server or client.
            Destroy(this);
        }

        private static void PopulateGiftBoxContents(GiftBoxItem gift, int baseValue)
        {
            // Picks a random scrap item for the box. Items whose lowercase names contain gift,
            // hive, body, corpse, shotgun or knife are skipped, so a box never holds another gift
            // box. With no candidates, the box is left as it is.
            if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null) return;

            List<Item> scrapList = new List<Item>();
            foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
            {
                if (item == null || !item.isScrap || item.spawnPrefab == null) continue;
                string name = item.itemName != null ? item.itemName.ToLowerInvariant() : "";
                if (!name.Contains("gift") && !name.Contains("hive") && !name.Contains("body") &&
                    !name.Contains("corpse") && !name.Contains("shotgun") && !name.Contains("knife"))
                {
                    scrapList.Add(item);
                }
            }

            if (scrapList.Count == 0) return;

            Item selectedItem = scrapList[UnityEngine.Random.Range(0, scrapList.Count)];
            // Unity's integer Random.Range excludes its upper bound, so the roll is 45–159. A won
            // value of 30 therefore gives at least 45, while 200 stays 200.
            int finalVal = Mathf.Max(baseValue, UnityEngine.Random.Range(45, 160));

            // Fields are set by reflection whether public or not; if GetField finds no field it
            // returns null, ?. skips the call, and that part of the box stays as it was.
            typeof(GiftBoxItem).GetField("objectInPresent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.SetValue(gift, selectedItem.spawnPrefab);
            typeof(GiftBoxItem).GetField("objectInPresentItem", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.SetValue(gift, selectedItem);
            typeof(GiftBoxItem).GetField("objectInPresentValue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.SetValue(gift, finalVal);
            typeof(GiftBoxItem).GetField("loadedItemFromSave", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.SetValue(gift, true);
            
            Plugin.Log.LogInfo($"Populated won Gift Box with surprise item: {selectedItem.itemName} (value: {finalVal})");
        }
    }
}
