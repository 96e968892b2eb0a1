/*
 * Declares the replay trigger choices as a plain enum with no logic.
 */
namespace KillCam
{
    /// <summary>
    /// Members take implicit values 0 to 4 in declaration order, so reordering changes them.
    /// </summary>
    public enum TriggerMode
    {
        SmartAuto,
        FinalAndRoundEndsOnly,
        EveryKill,
        LocalPlayerDeathsOnly,
        ManualOnly
    }
}
