/*
 * Drives a scripted session from text commands. The constructor starts the network as host or
 * client, builds the ground, terminal, managers, item list and local player, and only then starts
 * the chainloader, so plugins find those objects already in the scene. Run splits a line into a
 * command word and arguments, and calls the matching game method or pokes plugin state. For most
 * commands it then advances the player loop one frame. Plugin types are not referenced directly:
 * claw machines are found by type name and used through dynamic, and the casino tables are read by
 * reflection. _player, _items, _terminal and _network are set once and shared by every command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Plays the game's part around the plugins: the network, the Company moon scene, the local
    /// player, the chainloader, then one typed command at a time. The plugins are reached only as
    /// the game reaches them: through their hooks, the scene and the network.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Every simulated frame advances by this fixed step, so a duration in seconds becomes a
        /// frame count: 0.25 s is 15 frames.
        /// </summary>
        private const float FrameSeconds = 1f / 60f;
        /// <summary>
        /// Used by Receive as the sender id when this process is the host, standing for a second
        /// player.
        /// </summary>
        private const ulong OtherPlayerId = 1;

        private readonly NetworkManager _network;
        private readonly PlayerControllerB _player;
        private readonly Terminal _terminal;
        private readonly List<Item> _items;
        /// <summary>
        /// How many outbox entries PrintSent has already printed, so each sent command lists only
        /// messages queued since the previous one.
        /// </summary>
        private int _sentShown;

        public Game(string rootPath, int seed, bool client)
        {
            Paths.GameRootPath = rootPath;
            // Seeding here makes every Random draw in the session, including those made by
            // plugins, repeat for the same --seed.
            UnityEngine.Random.InitState(seed);

            _network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (client)
            {
                _network.StartClient();
            }
            else
            {
                _network.StartHost();
            }

            // The moon's floor sits below the carpet, which has no collider.
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.transform.localScale = new Vector3(200f, 1f, 200f);
            // A cube is 1 tall, so centred at -3.1 its top face is at -2.6, the height at which
            // MakePlayer stands the player.
            ground.transform.position = new Vector3(0f, -3.1f, 0f);

            _terminal = new GameObject("Terminal").AddComponent<Terminal>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            new GameObject("RoundManager").AddComponent<RoundManager>();
            // Built before StartOfRound so that allItemsList holds the very list that Hold and
            // OpenGift later search by name.
            _items = MakeItems();
            new GameObject("StartOfRound").AddComponent<StartOfRound>().allItemsList = new AllItemsList { itemsList = _items };
            // LocalClientId is read after StartHost or StartClient, so the player's playerClientId
            // matches the id the network assigned.
            _player = MakePlayer(_network.LocalClientId);
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = _player;

            // Started last: plugins come up with every manager, the item list and the local player
            // already present.
            Chainloader.Start();
        }

        /// <summary>
        /// Runs one command line and prints what happened.
        /// </summary>
        public void Run(string line)
        {
            // Empty entries are removed, so extra spaces between words are ignored; a blank line
            // returns below without running a frame.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            // Commands read args by position with no count check, so a missing or malformed
            // argument throws out of Run.
            string[] args = words.Skip(1).ToArray();
            switch (words[0])
            {
                case "land":
                    // Only levelID is set; both managers get the same SelectableLevel instance
                    // before the landing callbacks run, so handlers see the chosen level.
                    var level = new SelectableLevel { levelID = int.Parse(args[0]) };
                    RoundManager.Instance.currentLevel = level;
                    StartOfRound.Instance.currentLevel = level;
                    RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
                    StartOfRound.Instance.OnShipLandedMiscEvents();
                    break;
                case "endround":
                    RoundManager.Instance.DespawnPropsAtEndOfRound();
                    break;
                case "leave":
                    StartOfRound.Instance.ShipLeave();
                    break;
                case "disconnect":
                    GameNetworkManager.Instance.StartDisconnect();
                    break;
                case "hold":
                    // Every word but the last is the item name, so multi-word names work: hold
                    // Gold bar 150 holds a Gold bar worth 150.
                    Hold(string.Join(" ", args.Take(args.Length - 1)), int.Parse(args[^1]));
                    break;
                case "credits":
                    _terminal.groupCredits = int.Parse(args[0]);
                    break;
                case "look":
                    // The machines get 15 frames to update before the hover tip is read.
                    RunFrames(0.25f);
                    Console.WriteLine($"machine {args[0]}: \"{Machine(args[0]).Refs.InteractTrigger.hoverTip}\"");
                    // Returns instead of breaking: look, press, wait and gift have already run
                    // their own frames, and status and sent change nothing, so the trailing frame
                    // is skipped.
                    return;
                case "use":
                    ((InteractTrigger)Machine(args[0]).Refs.InteractTrigger).Interact(_player.transform);
                    break;
                case "press":
                    Press(args.Take(args.Length - 1).ToArray(), ParseFloat(args[^1]));
                    return;
                case "wait":
                    RunFrames(ParseFloat(args[0]));
                    return;
                case "status":
                    PrintStatus();
                    return;
                case "luck":
                    // Writes straight into the plugin's static table, keyed by this player's
                    // client id; when the plugin is absent, Casino returns a throwaway dictionary
                    // and the value is lost.
                    Casino("PlayerLuckiness")[_player.playerClientId] = ParseFloat(args[0]);
                    break;
                case "die":
                    _player.isPlayerDead = true;
                    break;
                case "recv":
                    // The first argument is the message name; the rest are the typed values that
                    // Receive parses.
                    Receive(args[0], args.Skip(1));
                    break;
                case "sent":
                    PrintSent();
                    return;
                case "gift":
                    OpenGift(ParseFloat(args[0]));
                    return;
                default:
                    Console.WriteLine($"unknown command: {words[0]}");
                    return;
            }

            // The game goes on for a frame, so destroys and other end-of-frame work take effect.
            RunFrames(FrameSeconds);
        }

        /// <summary>
        /// Invariant culture, so 0.5 parses the same whatever the machine's locale.
        /// </summary>
        private static float ParseFloat(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static void RunFrames(float seconds)
        {
            // Rounds the duration to whole frames and runs at least one: 0.25 s gives 15, 1 s
            // gives 60, and 0 still gives 1.
            for (int i = Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); i > 0; i--)
            {
                PlayerLoop.RunFrame(FrameSeconds);
            }
        }

        /// <summary>
        /// Cheap to dear scrap of different weights, a gift box and a knife, which the plugin
        /// leaves out; their prefabs wait in an inactive container, as assets do.
        /// </summary>
        private static List<Item> MakeItems()
        {
            var prefabs = new GameObject("Prefabs");
            // Inactive, so the templates under it count as inactive in the hierarchy and are left
            // out of searches that skip inactive objects.
            prefabs.SetActive(false);
            var items = new List<Item>();
            (string Name, int Min, int Max, float Weight, float Size)[] table =
            {
                ("Whoopie cushion", 6, 20, 1.0f, 0.25f),
                ("Rubber ducky", 8, 30, 1.0f, 0.25f),
                ("Mug", 10, 40, 1.05f, 0.2f),
                ("Gift", 20, 40, 1.0f, 0.3f),
                ("Airhorn", 50, 80, 1.0f, 0.25f),
                ("Brass bell", 50, 90, 1.1f, 0.2f),
                ("Toy robot", 60, 110, 1.12f, 0.3f),
                ("Painting", 60, 120, 1.2f, 0.3f),
                ("Fancy lamp", 60, 130, 1.2f, 0.25f),
                ("Gold bar", 100, 210, 1.27f, 0.2f),
                ("Kitchen knife", 30, 60, 1.0f, 0.3f)
            };
            foreach (var row in table)
            {
                var prefab = new GameObject(row.Name);
                prefab.transform.SetParent(prefabs.transform, false);
                // Each template's only geometry is mesh bounds forming a cube Size on a side; Size
                // also sets verticalOffset to a fifth of it, 0.05 for a 0.25 item.
                prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one * row.Size) };
                prefab.AddComponent<MeshRenderer>();
                var item = new Item
                {
                    name = row.Name,
                    itemName = row.Name,
                    isScrap = true,
                    spawnPrefab = prefab,
                    minValue = row.Min,
                    maxValue = row.Max,
                    weight = row.Weight,
                    verticalOffset = row.Size * 0.2f,
                    twoHanded = row.Name == "Painting"
                };
                // Only the Gift row gets a GiftBoxItem, which OpenGift and Describe rely on; every
                // other row gets a plain GrabbableObject.
                GrabbableObject grabbable = row.Name == "Gift" ? prefab.AddComponent<GiftBoxItem>() : prefab.AddComponent<GrabbableObject>();
                grabbable.itemProperties = item;
                // Hold and OpenGift spawn their copies through this NetworkObject.
                prefab.AddComponent<NetworkObject>();
                items.Add(item);
            }
            return items;
        }

        private static PlayerControllerB MakePlayer(ulong clientId)
        {
            var playerObject = new GameObject("Player");
            playerObject.transform.position = new Vector3(-23f, -2.6f, 16f);
            PlayerControllerB player = playerObject.AddComponent<PlayerControllerB>();
            // IsOwner is set by hand, so the player acts as the locally owned one even though it
            // has no NetworkObject.
            player.IsOwner = true;
            player.playerClientId = clientId;

            var camera = new GameObject("PlayerCamera");
            camera.transform.SetParent(playerObject.transform, false);
            // Eye height 1.6 above the feet; PrintStatus prints this camera's world position while
            // input is locked.
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = camera.AddComponent<Camera>();

            var visor = new GameObject("Visor");
            visor.transform.SetParent(camera.transform, false);
            player.localVisor = visor.transform;

            var hud = new GameObject("PlayerHUD");
            // Both cursor components sit on one object that is not parented to the player.
            player.cursorIcon = hud.AddComponent<Image>();
            player.cursorTip = hud.AddComponent<TextMeshProUGUI>();
            return player;
        }

        public static dynamic[] Machines()
        {
            // Matched by type name, not by type; results are dynamic, so members bind at run time
            // and a missing member throws only when used.
            return UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Name == "ClawMachineController").ToArray<dynamic>();
        }

        /// <summary>
        /// Indices follow FindObjectsOfType's order, the same order that status prints; an
        /// out-of-range index throws.
        /// </summary>
        private static dynamic Machine(string index) => Machines()[int.Parse(index)];

        /// <summary>
        /// One of LethalCasino's tables, found as the plugin finds it.
        /// </summary>
        private static System.Collections.IDictionary Casino(string table)
        {
            // When the plugin is absent, a new empty dictionary comes back, so lookups through
            // IDictionary give null and writes are dropped.
            if (!Chainloader.PluginInfos.TryGetValue("casinomaker.LethalCasino", out PluginInfo casino))
            {
                Console.WriteLine("LethalCasino is not loaded");
                return new Dictionary<ulong, object>();
            }
            // Reads a public static field named by table from the plugin instance's type; if there
            // is no such field, GetField gives null and this line throws.
            return (System.Collections.IDictionary)casino.Instance.GetType().GetField(table).GetValue(null);
        }

        private void Hold(string name, int value)
        {
            // Case-insensitive, so hold gold bar 100 finds Gold bar.
            Item item = _items.FirstOrDefault(i => i.itemName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                Console.WriteLine($"no item named {name}; there are: {string.Join(", ", _items.Select(i => i.itemName))}");
                return;
            }

            // Anything already held is destroyed through the game's own call first, so the new
            // item takes over the current slot.
            if (_player.currentlyHeldObjectServer != null)
            {
                _player.DestroyItemInSlotAndSync(_player.currentItemSlot);
            }
            GameObject held = UnityEngine.Object.Instantiate(item.spawnPrefab, _player.transform.position, Quaternion.identity);
            held.GetComponent<NetworkObject>().Spawn();
            GrabbableObject grabbable = held.GetComponent<GrabbableObject>();
            grabbable.SetScrapValue(value);
            // Set by hand instead of through a grab; isHeld also keeps PrintStatus from listing
            // the item as loose scrap.
            grabbable.isHeld = true;
            grabbable.playerHeldBy = _player;
            _player.ItemSlots[_player.currentItemSlot] = grabbable;
            _player.currentlyHeldObjectServer = grabbable;
        }

        private static void Press(string[] keys, float seconds)
        {
            ButtonControl[] controls = keys.Select(Key).ToArray();
            // Any unknown key aborts before anything is pressed, so no key is left down.
            if (controls.Contains(null))
            {
                Console.WriteLine("keys are: w a s d up down left right space enter escape click");
                return;
            }

            foreach (ButtonControl control in controls)
            {
                // All keys go down together, stay down for the whole duration and come up together
                // afterwards.
                control.isPressed = true;
            }
            RunFrames(seconds);
            foreach (ButtonControl control in controls)
            {
                control.isPressed = false;
            }
        }

        private static ButtonControl Key(string name)
        {
            Keyboard kb = Keyboard.current;
            return name switch
            {
                "w" => kb.wKey,
                "a" => kb.aKey,
                "s" => kb.sKey,
                "d" => kb.dKey,
                "up" => kb.upArrowKey,
                "down" => kb.downArrowKey,
                "left" => kb.leftArrowKey,
                "right" => kb.rightArrowKey,
                "space" => kb.spaceKey,
                "enter" => kb.enterKey,
                "escape" => kb.escapeKey,
                "click" => Mouse.current.leftButton,
                _ => null
            };
        }

        /// <summary>
        /// A message from player 1 as the host hears it; a client hears only the host.
        /// </summary>
        private void Receive(string name, IEnumerable<string> values)
        {
            using var writer = new FastBufferWriter(256, Allocator.Temp);
            foreach (string value in values)
            {
                // Each value is a type letter, one separator character and the text: i:5 writes an
                // int 5, f:0.5 a float, u:7 a ulong, b:3 a byte and v:1,2,3 a Vector3; the
                // separator is skipped unread, and an unknown letter writes nothing.
                string text = value.Substring(2);
                switch (value[0])
                {
                    case 'i': writer.WriteValueSafe(int.Parse(text)); break;
                    case 'f': writer.WriteValueSafe(ParseFloat(text)); break;
                    case 'u': writer.WriteValueSafe(ulong.Parse(text)); break;
                    case 'b': writer.WriteValueSafe(byte.Parse(text)); break;
                    case 'v':
                        // Comma-separated and parsed invariantly, so v:1.5,0,-2 gives (1.5, 0,
                        // -2); fewer than three parts throws.
                        float[] xyz = text.Split(',').Select(ParseFloat).ToArray();
                        writer.WriteValueSafe(new Vector3(xyz[0], xyz[1], xyz[2]));
                        break;
                }
            }

            // As host, the message appears to come from client 1; as client, it comes from the
            // server's id.
            ulong sender = _network.IsServer ? OtherPlayerId : NetworkManager.ServerClientId;
            // A false return is taken to mean that no handler is registered under this name.
            if (!_network.CustomMessagingManager.Receive(name, sender, writer.ToArray()))
            {
                Console.WriteLine($"nothing handles {name}");
            }
        }

        private void PrintSent()
        {
            var outbox = _network.CustomMessagingManager.Outbox;
            // Skips entries already shown; a null target means the message went to every client.
            foreach (var (name, target, bytes) in outbox.Skip(_sentShown))
            {
                // The payload prints as hyphen-separated hex bytes.
                Console.WriteLine($"sent {name} to {(target == null ? "all" : $"client {target}")}: {BitConverter.ToString(bytes)}");
            }
            _sentShown = outbox.Count;
        }

        /// <summary>
        /// A gift box opened at height y: its present comes out, as the game spawns it, and falls.
        /// </summary>
        private void OpenGift(float y)
        {
            // x and z are fixed beside the player's start; only the height comes from the command.
            var at = new Vector3(-24f, y, 12f);
            GameObject box = UnityEngine.Object.Instantiate(_items.First(i => i.itemName == "Gift").spawnPrefab, at, Quaternion.identity);
            // The present is always a Mug worth 25. It is spawned before the RPC so that the
            // reference passed to it points at a live network object.
            GameObject present = UnityEngine.Object.Instantiate(_items.First(i => i.itemName == "Mug").spawnPrefab, at, Quaternion.identity);
            NetworkObject presentNet = present.GetComponent<NetworkObject>();
            presentNet.Spawn();
            present.GetComponent<GrabbableObject>().SetScrapValue(25);

            box.GetComponent<GiftBoxItem>().OpenGiftBoxClientRpc(new NetworkObjectReference(presentNet), at);
            // Searches the present and its children, by type name, for a component that the plugin
            // may have added during the RPC.
            bool fixer = present.GetComponentsInChildren<MonoBehaviour>().Any(b => b.GetType().Name == "GiftBoxCarpetFloorFixer");
            Console.WriteLine($"gift opened at y {y.ToString("F2", CultureInfo.InvariantCulture)}: {(fixer ? "carpet fixer added" : "no carpet fixer")}");
            // The box goes after the check, so only the present remains for the one-second fall
            // that follows.
            UnityEngine.Object.Destroy(box);

            // 60 frames, after which the item's target floor position and its actual position are
            // compared in the output.
            RunFrames(1f);
            GrabbableObject item = present.GetComponent<GrabbableObject>();
            Console.WriteLine($"present {item.itemProperties.itemName} (object {presentNet.NetworkObjectId}) floor target {item.targetFloorPosition}, now at {present.transform.position}");
        }

        private void PrintStatus()
        {
            dynamic[] machines = Machines();
            if (machines.Length == 0)
            {
                Console.WriteLine("no machines");
            }
            for (int i = 0; i < machines.Length; i++)
            {
                dynamic machine = machines[i];
                dynamic claw = machine.Refs.Claw;
                Vector2 xz = claw.CurrentXZ;
                // Expects at least two AudioSources under the machine: the first reports the last
                // clip and its volume, the second is read as the motor.
                AudioSource[] sources = ((Component)machine).GetComponentsInChildren<AudioSource>();
                string sound = sources[0].lastClip == null ? "none" : FormattableString.Invariant($"{sources[0].lastClip.name} at {sources[0].lastVolume:F2}");
                Console.WriteLine(FormattableString.Invariant(
                    $"machine {i} {machine.Tier.Tier} at {((Component)machine).transform.position}: {(machine.IsOccupied ? "in use" : "free")}, claw {claw.State} at ({xz.x:F2}, {xz.y:F2}), {machine.Refs.PrizesContainer.childCount} prizes, last sound {sound}, motor {(sources[1].isPlaying ? "on" : "off")}"));
            }

            Console.WriteLine(_player.disableMoveInput ? $"player: locked, camera at {_player.gameplayCamera.transform.position}" : "player: free");
            if (Chainloader.PluginInfos.ContainsKey("casinomaker.LethalCasino"))
            {
                // A missing entry reads as null through IDictionary and prints as no.
                Console.WriteLine($"gambling: {Casino("PlayersGambling")[_player.playerClientId] ?? "no"}");
            }

            GrabbableObject held = _player.currentlyHeldObjectServer;
            Console.WriteLine(held == null ? "held: nothing" : $"held: {Describe(held)}");
            Console.WriteLine($"credits: {_terminal.groupCredits}");
            // Held items are left out here; they are printed on the held line above.
            foreach (GrabbableObject scrap in UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld))
            {
                Console.WriteLine($"scrap: {Describe(scrap)} at {scrap.transform.position}, scale {scrap.transform.localScale.x.ToString("F2", CultureInfo.InvariantCulture)}");
            }
        }

        private static string Describe(GrabbableObject item)
        {
            string text = $"{item.itemProperties.itemName} worth {item.scrapValue} (object {item.GetComponent<NetworkObject>().NetworkObjectId})";
            // A gift box also shows its contents once objectInPresentItem is set.
            return item is GiftBoxItem gift && gift.objectInPresentItem != null ? $"{text}, holding {gift.objectInPresentItem.itemName} worth {gift.objectInPresentValue}" : text;
        }
    }
}
