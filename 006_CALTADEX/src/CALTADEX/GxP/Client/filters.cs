/*
 * Defines the built-in project filters, each a display name plus a GxPProjectQuery, and builds
 * title text for search results. contextualTitle picks a date-range text from the query's period
 * or bounds, and xml and filter convert filters to and from XML elements.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client
{
	/// <summary>
	/// a static template from which GxPServer_Win can realize Filters
	/// </summary>
	public static class Filters
	{
		/// <summary>
		/// a static template from which GxPServer_Win can realize Filters
		/// </summary>
		public static Filter[] filters() => new Filter[] {

			new Filter() { displayName = "Last 7 days", query = new GxPProjectQuery() { modificationPeriod = TimeSpan.FromDays(7) } },

			defaultFilter,

			new Filter() { displayName = "Last 90 days", query = new GxPProjectQuery() { modificationPeriod = TimeSpan.FromDays(90) } },

			new Filter() { displayName = "Active", query = new GxPProjectQuery() { projectState = GxPProjectState.Active } },
			new Filter() { displayName = "Awaiting QC", query = new GxPProjectQuery() { projectState = GxPProjectState.AwaitingQC } },
			new Filter() { displayName = "Checked Out", query = new GxPProjectQuery() { projectStates = checkedOutStates } },
			new Filter() { displayName = "Checked Out (by me)", query = new GxPProjectQuery() { projectStates = checkedOutStates, operationUser = GxPProjectQuery.signedInUser } },
			new Filter() { displayName = "Awaiting Signoff", query = new GxPProjectQuery() { projectState = GxPProjectState.AwaitingSignoff } },
			new Filter() { displayName = "Signed Off", query = new GxPProjectQuery() { projectState = GxPProjectState.Complete } },
			new Filter() { displayName = "Signed Off (by me)", query = new GxPProjectQuery() { projectState = GxPProjectState.Complete, operationUser = GxPProjectQuery.signedInUser } },

			new Filter() { displayName = "All", query = new GxPProjectQuery() },
		};

		/// <summary>
		/// Also placed second in filters(), so the list and the default point to the same instance.
		/// </summary>
		public static readonly Filter defaultFilter = new Filter() { displayName = "Recent Activity", query = new GxPProjectQuery() { modificationPeriod = TimeSpan.FromDays(30) } };

		static readonly GxPProjectState[] checkedOutStates = GxPProject.checkedOutStates.ToArray();

		/// <summary>
		/// shown in button column on search results window
		/// </summary>
		public static string contextualTitle(DateTime refDate, Filter filter)
		{
			// A null filter stands for the whole history and is titled with the current date, not
			// refDate.
			var whole_history = (filter == null);
			if (whole_history) return "CombinedReport " + System.DateTime.Now.ToShortDateString();

			// A bound counts as set only when it differs from the DateTime extreme on its side.
			var from = filter.query.modifiedAfter > DateTime.MinValue;
			var until = filter.query.modifiedBefore < DateTime.MaxValue;

			// A period counts when it is more than a day short of TimeSpan.MaxValue, and it is
			// tested before the bounds, so it takes precedence over them; for example, "Last 7
			// days" yields the range refDate minus 7 days through refDate.
			var byPeriod = Math.Abs(TimeSpan.MaxValue.Subtract(filter.query.modificationPeriod).TotalDays) > 1;
			if (byPeriod) return filter.displayName + " (" + $"{refDate.Subtract(filter.query.modificationPeriod).ToShortDateString()} - {refDate.ToShortDateString()}" + ")";
			if (from && until) return filter.displayName + " (" + $"{filter.query.modifiedAfter.ToShortDateString()} - {filter.query.modifiedBefore.ToShortDateString()}" + ")";
			if (from) return filter.displayName + " (" + $"after {filter.query.modifiedAfter.ToShortDateString()}" + ")";
			if (until) return filter.displayName + " (" + $"before {filter.query.modifiedBefore.ToShortDateString()}" + ")";
			// Reached when neither a period nor any bound is set.
			return filter.displayName + " (" + "All Results" + ")";
		}

		public static XElement xml(Filter f) => new XElement("filter", new XAttribute("displayName", f.displayName), CFRXML.projectQuery(f.query));
		/// <summary>
		/// Reverses xml by reading the displayName attribute and the projectQuery child; a missing
		/// attribute makes .Value throw NullReferenceException.
		/// </summary>
		public static Filter filter(XElement xml) => new Filter() { displayName = xml.Attribute("displayName").Value, query = CFRXML.projectQuery(xml.Element("projectQuery")) };
	}
}
