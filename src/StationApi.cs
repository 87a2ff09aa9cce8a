using System;
using System.Collections.Generic;

namespace RadioGo
{
    /// <summary>
    /// The station lists that the Countries and Search tabs show, answered from the Catalog.
    /// Each call runs away from the window.
    /// </summary>
    internal static class StationApi
    {
        /// <summary>True when the last answer came from the saved list because the daily download failed.</summary>
        public static bool LastFromCache { get; private set; }

        public static List<Group> Countries() { Ready(); return Catalog.Countries(); }
        public static List<Station> ByCountry(string code) { Ready(); return Catalog.ByCountry(code); }
        public static List<Station> Search(string words) { Ready(); return Catalog.Search(words); }

        /// <summary>Without a list, downloads it once; throws when there is still none.</summary>
        private static void Ready()
        {
            if (!Catalog.Ready)
            {
                try { Catalog.Download(); }
                catch (Exception) { }
            }
            if (!Catalog.Ready) throw new InvalidOperationException("The station list could not be downloaded.");
            // A list that still needs its daily refresh is the saved copy: the download did not
            // replace it.
            LastFromCache = Catalog.NeedsRefresh;
        }
    }
}
