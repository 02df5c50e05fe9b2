namespace Ixtarex.Sequences
{
    /// <summary>
    /// One running instance of a sequence: the owner it runs for, and the entry for event outputs
    /// that blocks fire on their own.
    /// </summary>
    public interface IScriptContext
    {
        IScriptComponent GetScriptOwner();
        void scriptContext_EventTriggered(object sender, EventTriggeredEventArgs e);
    }

    /// <summary>
    /// The component a sequence runs on.
    /// </summary>
    public interface IScriptComponent
    {
        object GetGameObject();

        /// <summary>
        /// The component of full type name <paramref name="type"/> on the object named
        /// <paramref name="instanceName"/> ("" for the owner's own object), or null.
        /// </summary>
        object GetGameObjectComponent(string instanceName, string type);
    }

    public interface IStateMachine
    {
        string State { get; }
    }
}
