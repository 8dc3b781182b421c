using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using CALTADEX.GxP.Lib;
using static CALTADEX.GxP.SQL.CFRDB;

namespace CALTADEX.GxP.SQL.Compat.Version14
{
    public static class Update
    {
        /// <summary>
        /// Reads the optype of every operation for one project. Enum.Parse throws on any optype
        /// text that is not a CFROperationID name.
        /// </summary>
        public static GxPProjectState inferState(IDbConnection c, string pid)
        {
            CFROperationID[] log = CFRDB
                .readerSelect(
                    CFRDB.command(c, 
                        @$"SELECT optype FROM vc_operation WHERE project = @pid",
                        [p("@pid", pid)]),
                    r => (CFROperationID) Enum.Parse(typeof(CFROperationID), r.GetString(0)))
                .ToArray();
            
            return inferState(log);
        }

        /// <summary>
        /// Cancels each undo against the latest earlier matching action, then maps the last
        /// remaining entry to a state. Example: Create, Checkout, UndoCheckout, Checkin trims to
        /// Create, Checkin, which gives Active.
        /// </summary>
        public static GxPProjectState inferState(CFROperationID[] log)
        {
            List<CFROperationID> trimmed = log.ToList();
            // Returns false when no undo of this kind is left. Throws if an undo has no earlier
            // matching action.
            bool removePair(CFROperationID undo, CFROperationID action)
            {
                int index_undo = trimmed.LastIndexOf(undo);
                if (index_undo < 0) return false;

                // Searches backward starting at the undo's own index. That index holds the undo
                // itself, not the action, so any match found lies before the undo.
                int index_action = trimmed.LastIndexOf(action, index_undo);
                if (index_action < 0 || index_action > index_undo) 
                    throw new NotSupportedException("Broken history: found an undo that did not relate to an action");

                // The undo is removed first because it sits at the higher index; removing the
                // action first would shift the undo's position.
                trimmed.RemoveAt(index_undo);
                trimmed.RemoveAt(index_action);

                return true;
            }

            // Undo pairs are all always adjacent. However, if "undo" is chained, it's easier
            // to handle each type iteratively
            while(removePair(CFROperationID.UndoApprove, CFROperationID.Approve) ||
                removePair(CFROperationID.UndoCheckout, CFROperationID.Checkout) || 
                removePair(CFROperationID.UndoCheckoutReadonly, CFROperationID.CheckoutReadonly)) {}

            // Useful properties of "trimmed":
            //  - If there is a Create in the list, it will be at the beginning.
            //  - There might be more Approve entries after the first, but there should not be 
            //    anything after them. A subsequent Approve would be a new QC approval cycle.
            // I.e., the history is some number of sessions that make a change, and optionally
            // followed by a number of sessions that approve the change (or undo the subsequent
            // approval if a new change is made).
            CFROperationID status = trimmed.Last();
            // trimmed.Last() throws on an empty list, for example a project with no operations or
            // a history that cancels out completely.
            switch(status)
            {
                case CFROperationID.Create:
                case CFROperationID.Add:
                    return GxPProjectState.Active;
                case CFROperationID.Approve:
                    return GxPProjectState.Complete;
                case CFROperationID.Checkin:
                    return GxPProjectState.Active;
                case CFROperationID.Checkout:
                    return GxPProjectState.CheckedOut;
                case CFROperationID.CheckoutReadonly:
                    // A readonly checkout made after an approval counts as a revert, not a plain
                    // checkout.
                    return trimmed.Any(x=>x == CFROperationID.Approve)? GxPProjectState.CompleteCheckedOut : GxPProjectState.CheckedOutReadonly;
                // Undo values never reach here because they were all removed above. Any other
                // value maps to Unknown.
                default:
                    return GxPProjectState.Unassigned;
            }
        }
    }
}
