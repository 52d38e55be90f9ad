using LethalClawMachine.Physics;
using UnityEngine;

namespace LethalClawMachine.Machine
{
    /// <summary>
    /// The parts of one built machine that the controller drives, as ClawMachineBuilder.Build
    /// returns them.
    /// </summary>
    public class BuiltClawMachineRefs
    {
        public GameObject Root;
        public ClawAssembly Claw;
        public PrizeChuteSensor ChuteSensor;
        public InteractTrigger InteractTrigger;
        public Transform JoystickPivot;
        public Transform DropButtonVisual;
        public Transform CameraAnchor;
        public Transform PlayerStandPoint;
        public Transform PrizePickupSpawnPoint;
        public Transform PrizesContainer;
        public Light InteriorLight;
        public Material FallbackPrizeMat;
        public Vector3 PitCenterLocal;
        public Vector3 PitHalfExtents;
    }
}
