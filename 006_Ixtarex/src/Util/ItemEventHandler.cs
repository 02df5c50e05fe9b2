/*
 * Event handler delegate that carries one item through ItemEventArgs.
 */
namespace Ixtarex.Util
{
    public delegate void ItemEventHandler<T>(object sender, ItemEventArgs<T> e);
}
