/*
 * Enumerations of the option choices for image quality, replay playback speed, view layout and
 * picture-in-picture corner placement.
 */
namespace KillCam
{
    public enum QualityPreset
    {
        Performance,
        Balanced,
        Crisp,
        HighDef
    }

    public enum PlaybackSpeedMode
    {
        AutoRamp,
        Quarter,
        Half,
        Normal
    }

    public enum ReplayViewMode
    {
        PictureInPicture,
        Theater
    }

    public enum PipCorner
    {
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft
    }

}
