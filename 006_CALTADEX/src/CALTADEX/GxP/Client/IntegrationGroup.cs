/*
 * Wraps a keyed group of integrations so that the user settings hold its expanded flag.
 */
using System.Linq;

namespace CALTADEX.GxP.Client
{
    internal record IntegrationGroup(IGrouping<string, CALTADEX.CFR.Integration> Grouping, UserDefs defs)
    {
        /// <summary>
        /// Nothing is cached here; each get and set goes to defs under Grouping.Key.
        /// </summary>
        public bool Expanded
        {
            get => defs.getFunctionExpanded(Grouping.Key);
            set => defs.setFunctionsExpanded(Grouping.Key, value);
        }

    }
}
