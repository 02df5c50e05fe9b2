namespace Ixtarex.Engine
{
    /// <summary>
    /// A component whose properties are read from a table; RefreshTable tells its listeners that
    /// they may have changed.
    /// </summary>
    public class PropertyTableComponent : Component
    {
        protected void RefreshTable()
        {
            OnChanged();
        }
    }
}
