namespace Ixtarex.Engine
{
    /// <summary>
    /// The component that holds the UDP socket its connections open their channels on.
    /// </summary>
    public interface IEnetSocketOwner
    {
        EnetSocket EnetSocket { get; }
        void CreateEnetSocket();
    }
}
