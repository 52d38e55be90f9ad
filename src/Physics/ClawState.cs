namespace LethalClawMachine.Physics
{
    /// <summary>
    /// The claw's cycle, in order; a new claw starts Idle. Sent over the network as a byte.
    /// </summary>
    public enum ClawState
    {
        Idle,
        Aiming,
        Descending,
        Closing,
        Lifting,
        ReturningToChute,
        Releasing,
        Resetting
    }
}
