namespace LethalClawMachine
{
    /// <summary>
    /// The three machine variants, cheapest first.
    /// </summary>
    public enum ClawTier
    {
        Low,
        Medium,
        High
    }
}
