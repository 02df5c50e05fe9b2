namespace Ixtarex.Engine
{
    /// <summary>
    /// Ban kind handed to the customer care page as an int; NotBanned opens the plain page.
    /// </summary>
    public enum BanType
    {
        NotBanned,
        Total
    }
}
