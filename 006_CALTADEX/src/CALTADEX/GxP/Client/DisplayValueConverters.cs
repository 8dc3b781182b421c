/*
 * Provides WPF converters that turn GxP log entries and project states into display text, revision
 * numbers, ordered or grouped history, and visibility. A revision number is the 1-based position
 * of an operation's payloadID among the distinct payloadIDs in the log, taken in order of first
 * appearance. The history converters sort and group by that number. Every ConvertBack throws, so
 * all of these converters are one-way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client
{
    public class OperationDisplayName : IValueConverter
    {
        /// <summary>
        /// Unlisted events fall back to the enum member name.
        /// </summary>
        public static string name(GxPProjectEvent op)
        {
            switch (op)
            {
                case GxPProjectEvent.CancelCheckout: return "Cancel Checkout";
                case GxPProjectEvent.CancelCheckoutReadonly: return "Cancel R/O Checkout";
                case GxPProjectEvent.CancelSignoffRequest: return "Cancel Signoff Req.";
                case GxPProjectEvent.Checkin: return "Check In";
                case GxPProjectEvent.Checkout: return "Check Out";
                case GxPProjectEvent.CheckoutReadonly: return "Check Out (R/O)";
                case GxPProjectEvent.Create: return "Create";
                case GxPProjectEvent.QCFail: return "QC Fail";
                case GxPProjectEvent.QCPass: return "QC Pass";
                case GxPProjectEvent.Reject: return "Reject";
                case GxPProjectEvent.RequestSignoff: return "Request Signoff";
                case GxPProjectEvent.Signoff: return "Sign Off";
                case GxPProjectEvent.Reopen: return "Re-Open";
                default: return op.ToString();
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is GxPOperation operation)
            {
                // Integration runs show their notes instead of a fixed label.
                if (operation.operation == GxPProjectEvent.PerformIntegration) return $"Integration: {operation.notes}";
                return name(operation.operation);
            }
            else if (value is GxPProjectEvent @event)
            {
                return name(@event);
            }
            else return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    public class ProjectStateDisplayName : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // "QC" becomes "Qc" so the acronym stays one word. A hyphen is then put before each
            // capital, the leading one trimmed, and the result upper-cased. "InQCReview" becomes
            // "InQcReview", then "-In-Qc-Review", then "IN-QC-REVIEW". A null value throws at
            // ToString.
            return Regex.Replace(value.ToString().Replace("QC", "Qc"), "([A-Z])", "-$1", RegexOptions.Compiled).Trim('-').ToUpper();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    public class RevisionNumberCalculator : IMultiValueConverter
    {


        /// <summary>
        /// values[0] must be the operation log and values[1] the operation; anything else shows
        /// "?".
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2) return "?";
            if (!(values[0] is IEnumerable<GxPOperation>)) return "?";

            GxPOperation[] ops = ((IEnumerable<GxPOperation>)values[0]).ToArray();
            if (!(values[1] is GxPOperation op)) return "?";
            return revisionNo(ops, op).ToString() ?? "";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Payload IDs A, A, B, A, C reduce to A, B, C, so an operation with payload B gets index 1
        /// + 1 = 2. An operation whose payload is not in the log gets -1 + 1 = 0.
        /// </summary>
        public static int revisionNo(GxPOperation[] log, GxPOperation op)
        {
            return Array.FindIndex(log.Select(x => x.payloadID).Distinct().ToArray(), x => x == op.payloadID) + 1;
        }
    }


    public class OrderHistoryByRevisionNumber : IValueConverter
    {
        public static readonly OrderHistoryByRevisionNumber instance = new OrderHistoryByRevisionNumber();

        /// <summary>
        /// Only an array is accepted; other collections give null. The revision number is
        /// recomputed for each element, so the cost grows with the square of the log length.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            GxPOperation[] log = value as GxPOperation[];
            if (log != null)
            {
                return log.OrderBy(x => RevisionNumberCalculator.revisionNo(log, x)).ThenBy(x => x.timestamp);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    public class GroupHistoryByRevisionNumber : IValueConverter
    {
        public static readonly GroupHistoryByRevisionNumber instance = new GroupHistoryByRevisionNumber();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            GxPOperation[] log = value as GxPOperation[];
            if (log != null)
            {
                // After sorting, each revision's earliest operation becomes the group head and the
                // later ones its detail array. For revisions 1,1,2 with timestamps t1<t2, revision
                // 1 groups as (head t1, [t2]).
                return log.OrderBy(x => RevisionNumberCalculator.revisionNo(log, x)).ThenBy(x => x.timestamp)
                    .GroupBy(x => RevisionNumberCalculator.revisionNo(log, x))
                    .Select(g => new RevisionGroup<int, GxPOperation, GxPOperation[]>(g.Key, g.First(), g.Skip(1).ToArray()));
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    public class VisibleIfCheckin : IValueConverter
    {
        public static readonly VisibleIfCheckin instance = new VisibleIfCheckin();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Create and Checkin entries are visible. Non-operation values give null.
            if (value is GxPOperation op) return op.operation == GxPProjectEvent.Create || op.operation == GxPProjectEvent.Checkin ? Visibility.Visible : Visibility.Collapsed;
            else return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    public class CollapsedIfIntegrationLaunch : IValueConverter
    {
        public static readonly CollapsedIfIntegrationLaunch instance = new CollapsedIfIntegrationLaunch();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hides integration runs and shows every other operation.
            if (value is GxPOperation op) return op.operation == GxPProjectEvent.PerformIntegration ? Visibility.Collapsed : Visibility.Visible;
            else return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
