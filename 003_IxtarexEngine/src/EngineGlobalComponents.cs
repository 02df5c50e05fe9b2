namespace Ixtarex.Engine
{
    /// <summary>
    /// The user's own preferences, read by the world's shortcut; the music volume scales the
    /// device's music.
    /// </summary>
    [Component("Settings/User Preferences")]
    public class UserPreferencesComponent : Component
    {
        public float MusicVolume { get; set; } = 1f;
    }

    /// <summary>
    /// Marks the downloadable content of the scene, found through World.Dlc.
    /// </summary>
    [Component("Online/Dlc")]
    public class DlcComponent : Component
    {
    }

    /// <summary>
    /// Marks the cross promotion of the scene, found through World.CrossPromo.
    /// </summary>
    [Component("Online/Cross Promo")]
    public class CrossPromoComponent : Component
    {
    }

    /// <summary>
    /// Marks a hierarchy that lives in view space (attached to the camera); editor collision
    /// queries skip the handlers under it.
    /// </summary>
    [Component("Graphics/Viewspace")]
    public class ViewspaceComponent : Component
    {
    }
}
