using System;
using UnityEngine;

namespace LethalClawMachine.Physics
{
    /// <summary>
    /// Each prize is counted only on its first trigger entry. HasScored is never cleared here.
    /// </summary>
    public class PrizeChuteSensor : MonoBehaviour
    {
        public event Action<ClawPrizeItem> OnPrizeEnteredChute;

        private void OnTriggerEnter(Collider other)
        {
            ClawPrizeItem prize = other.GetComponentInParent<ClawPrizeItem>();
            if (prize == null || prize.HasScored) return;

            // Single score claim guard prevents connected collider sets from double dispensing
            prize.HasScored = true;
            OnPrizeEnteredChute?.Invoke(prize);
        }
    }
}
