namespace Ixtarex.Util
{
    public enum RoutingStrategy
    {
        Bubble,
        Tunnel,
        Direct,
        /// <summary>
        /// Only the topmost ancestor of the source handles the event.
        /// </summary>
        Root
    }

    /// <summary>
    /// Contravariant in T, so a handler written for a base args type also handles derived args.
    /// </summary>
    public delegate void RoutedEventHandler<in T>(IRoutedEventNode sender, T e) where T : RoutedEventArgs;
}
