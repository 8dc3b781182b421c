namespace CALTADEX.GxP.SQL.Compat.Version14
{
    /// <summary>
    /// dbinit_v2 parses the names of these values from the optype text, so renaming a member breaks
    /// reading of stored history.
    /// </summary>
    public enum CFROperationID
    {
        /// <summary>
        /// None, Any and Unknown have no matching state in inferState and produce
        /// GxPProjectState.Unassigned.
        /// </summary>
        None,
        Any,
        Unknown,
        Create, /*"Create"*/
        Add, /*"Add"*/
        Checkout, /*"Checkout"*/
        UndoCheckout, /*"UndoCheckout"*/
        CheckoutReadonly, /*"CheckoutReadonly"*/
        UndoCheckoutReadonly, /*"UndoCheckoutReadonly"*/
        Checkin, /*"Checkin"*/
        Approve, /*"Approve"*/
        UndoApprove
    }
}
