using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One start of the example's game in a fresh game root, with the plugins copied from the
    /// build, as the start command runs it. The chainloader loads the plugin anew from each root,
    /// so no plugin state carries over; what each command prints is captured.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public const string FreePlay = "[Gameplay]\nFreePlayMode = true\n";

        private Game _game;

        public Session(int seed = 1, bool client = false, bool casino = true, string config = null)
        {
            PlayerLoop.Reset();
            // Patches of an earlier start's copy of the plugin would run beside this one's. They are
            // removed by owner: every copy has the same module id, which Harmony uses to find a
            // patch method again, so removing by method can miss them.
            var harmony = new Harmony("tests");
            foreach (System.Reflection.MethodBase original in Harmony.GetAllPatchedMethods().ToList())
            {
                harmony.Unpatch(original, HarmonyPatchType.All, "*");
            }
            Root = Path.Combine(Path.GetTempPath(), "claw-tests", Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            foreach (string dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins")))
            {
                if (casino || Path.GetFileName(dll) != "LethalCasino.dll")
                {
                    File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)));
                }
            }
            if (config != null)
            {
                File.WriteAllText(ConfigPath, config);
            }
            StartOutput = Capture(() => _game = new Game(Root, seed, client));
        }

        public string Root { get; }
        public string StartOutput { get; }
        public string ConfigPath => Path.Combine(Root, "BepInEx", "config", "LethalClawMachine.cfg");
        public static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;

        public static dynamic Machine(int index) => Game.Machines()[index];

        public static Transform[] Prizes(int machine)
        {
            Transform container = Machine(machine).Refs.PrizesContainer;
            return Enumerable.Range(0, container.childCount).Select(container.GetChild).ToArray();
        }

        public string Run(params string[] commands) => Capture(() => Array.ForEach(commands, _game.Run));

        /// <summary>
        /// Steers machine m's claw over its highest prize clear of the walls and drops it.
        /// </summary>
        public string SteerOverPrizeAndDrop(int m)
        {
            dynamic claw = Machine(m).Refs.Claw;
            Transform clawRoot = ((Component)claw).transform;
            Vector3 target = Prizes(m).Select(p => clawRoot.InverseTransformPoint(p.position))
                .Where(p => Mathf.Abs(p.x) < 0.4f && Mathf.Abs(p.z) < 0.3f)
                .OrderByDescending(p => p.y).First();
            Vector2 from = claw.CurrentXZ;
            float speed = Machine(m).Tier.ClawSpeed;
            string x = FormattableString.Invariant($"press {(target.x > from.x ? "d" : "a")} {Mathf.Abs(target.x - from.x) / speed}");
            string z = FormattableString.Invariant($"press {(target.z > from.y ? "w" : "s")} {Mathf.Abs(target.z - from.y) / speed}");
            return Run(x, z, "press space 0.05");
        }

        /// <summary>
        /// Runs frames until machine m's claw is idle; returns the printout, the states it went
        /// through and the brightest its light got.
        /// </summary>
        public (string Output, List<string> States, float MaxLight) RunUntilIdle(int m)
        {
            var states = new List<string>();
            string output = "";
            float maxLight = 0f;
            for (int frame = 0; frame < 1200 && states.LastOrDefault() != "Idle"; frame++)
            {
                output += Run("wait 0.016");
                string state = Machine(m).Refs.Claw.State.ToString();
                if (states.LastOrDefault() != state)
                {
                    states.Add(state);
                }
                maxLight = Mathf.Max(maxLight, Machine(m).Refs.InteriorLight.intensity);
            }
            return (output, states, maxLight);
        }

        /// <summary>
        /// Puts one of machine m's prizes over its chute, as if the claw had carried it there.
        /// </summary>
        public static int DropPrizeIntoChute(int m)
        {
            Transform prize = Prizes(m)[0];
            Transform container = Machine(m).Refs.PrizesContainer;
            prize.position = container.TransformPoint(new Vector3(-0.44f, 1.1f, -0.335f));
            return ((dynamic)prize.GetComponent<MonoBehaviour>()).BasePrizeValue;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        private static string Capture(Action action)
        {
            var writer = new StringWriter();
            TextWriter output = Console.Out;
            TextWriter error = Console.Error;
            Console.SetOut(writer);
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }
            return writer.ToString();
        }
    }
}
