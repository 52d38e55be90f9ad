using UnityEngine;

namespace LethalClawMachine.Machine
{
    /// <summary>
    /// The machine's sounds. Like the cabinet, they load no asset bundle or file: each clip is a
    /// short tone generated once in code.
    /// </summary>
    public static class ClawSoundBank
    {
        private const int SampleRate = 22050;

        public static AudioClip MotorLoop { get; private set; }
        public static AudioClip ClawGrab { get; private set; }
        public static AudioClip PrizeSlip { get; private set; }
        public static AudioClip WinFanfare { get; private set; }
        public static AudioClip LoseBuzzer { get; private set; }
        public static AudioClip CoinInsert { get; private set; }

        public static void EnsureInitialized()
        {
            if (MotorLoop != null) return;

            // 90 Hz for 0.5 s is a whole number of cycles with no fade, so the loop has no seam.
            MotorLoop = MakeTone("ClawMotorLoop", 90f, 0.5f, false);
            ClawGrab = MakeTone("ClawGrab", 330f, 0.15f, true);
            PrizeSlip = MakeTone("ClawPrizeSlip", 196f, 0.3f, true);
            WinFanfare = MakeTone("ClawWinFanfare", 784f, 0.9f, true);
            LoseBuzzer = MakeTone("ClawLoseBuzzer", 110f, 0.6f, true);
            CoinInsert = MakeTone("ClawCoinInsert", 1175f, 0.12f, true);
        }

        private static AudioClip MakeTone(string name, float frequency, float seconds, bool fadeOut)
        {
            int count = Mathf.RoundToInt(SampleRate * seconds);
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                float envelope = fadeOut ? 1f - ((float)i / count) : 1f;
                samples[i] = 0.5f * envelope * Mathf.Sin(2f * Mathf.PI * frequency * i / SampleRate);
            }

            AudioClip clip = AudioClip.Create(name, count, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
