namespace Ixtarex.Engine
{
    /// <summary>
    /// "transaction_state" of a native store transaction: above Undefined the purchase went
    /// through, below it failed.
    /// </summary>
    public enum TransactionResult
    {
        Undefined = 0
    }
}
