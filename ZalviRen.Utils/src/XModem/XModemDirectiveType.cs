namespace ZalviRen.Utils.XModem
{
    /// <summary>
    /// Continue is zero, so an unset directive reads as Continue.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1008: Enums should have zero value")]
    public enum XModemDirectiveType
    {
        Continue,
        Abort,
        DoNothing,
        Finished,
        ReceiverCancelled,

        // Names used by newer callers for the same directives.
        Cancel = ReceiverCancelled,
        Complete = Finished,
        InternalError = Abort
    }
}
