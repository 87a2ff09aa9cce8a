/*
 * Holds the data types for stations and for the groups stations are listed under. Station turns
 * into and back from one pipe-separated line per saved station. Clean keeps pipes and line breaks
 * out of each field so the line splits back into the same fields. Group holds a place and its
 * distance, formats itself for a list and compares by kind, code, province and city.
 */
using System;

namespace RadioGo
{
    // One radio station.
    internal class Station
    {
        public string Name = "";
        public string Url = "";
        public string Country = "";
        public string Genres = "";

        /// <summary>
        /// Affects only ToString. Copy keeps it, but ToLine does not write it, so a station read
        /// back from a line gets the default true.
        /// </summary>
        public bool ShowCountry = true;

        public override string ToString()
        {
            if (ShowCountry && Country.Length > 0)
                return Name + ", " + Country;
            return Name;
        }

        // saved-station file line
        public string ToLine()
        {
            // Example: Name "Rock|Pop" with empty Genres is written as "Rock/Pop|url|country|", so
            // the pipe in the name cannot shift the fields.
            return Clean(Name) + "|" + Clean(Url) + "|" + Clean(Country) + "|" + Clean(Genres);
        }

        public static Station FromLine(string line)
        {
            // Blank lines and lines starting with # give null, as does a line without a non-blank
            // second field. Missing trailing fields become empty, and fields past the fourth are
            // ignored.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) return null;
            string[] p = line.Split(new char[] { '|' });
            if (p.Length < 2 || p[1].Trim().Length == 0) return null;
            return new Station
            {
                Name = p[0].Trim(),
                Url = p[1].Trim(),
                Country = p.Length > 2 ? p[2].Trim() : "",
                Genres = p.Length > 3 ? p[3].Trim() : ""
            };
        }

        public Station Copy()
        {
            return new Station { Name = Name, Url = Url, Country = Country, Genres = Genres, ShowCountry = ShowCountry };
        }

        private static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim(); }

        /// <summary>
        /// Only the URL counts, ignoring case, so one stream saved under two names is the same
        /// station.
        /// </summary>
        public bool SameAs(Station o)
        {
            return o != null && string.Equals(Url, o.Url, StringComparison.OrdinalIgnoreCase);
        }
    }

    // What a Group stands for. Country comes first: Catalog.Countries() leaves Kind unset.
    internal enum GroupKind { Country, NearMe, NearCity, AllCountry, Province, AllProvince, City, Other }

    // One line in a list: a country, a city, or Near me.
    internal class Group
    {
        public string Name = "";
        public GroupKind Kind;
        public string Code = "";
        public string Country = "";
        public string Province = "";
        public string City = "";
        public int Count;
        public double Lat = double.NaN;
        public double Lon = double.NaN;
        public double Km = double.NaN;  // distance from the user

        public override string ToString()
        {
            if (Kind == GroupKind.NearMe) return Name;
            // Count 1 gives "1 station"; 0 or more than 1 gives "stations".
            string stations = Count.ToString() + (Count == 1 ? " station" : " stations");
            if (Kind == GroupKind.NearCity)
            {
                // The province is shown only when it differs from the city. For example, City
                // Lyon, Province Rhône, Count 3 and Km 12.4 give "Lyon, Rhône, 3 stations, 12 km".
                string where = City + (Province.Length > 0 && !Province.Equals(City, StringComparison.OrdinalIgnoreCase) ? ", " + Province : "");
                return where + ", " + stations + ", " + Distance(Km);
            }
            return Name + ", " + stations;
        }

        public static string Distance(double km)
        {
            if (double.IsNaN(km)) return "";
            if (km < 1) return "less than 1 km";
            // Math.Round rounds halves to even, so 12.5 gives "12 km" and 13.5 gives "14 km".
            return Math.Round(km).ToString("0") + " km";
        }

        /// <summary>
        /// Name, Count, Country and the coordinates are ignored. Code is compared case-sensitively,
        /// while Province and City are not.
        /// </summary>
        public bool SameAs(Group o)
        {
            return o != null && o.Kind == Kind && o.Code == Code &&
                   string.Equals(o.Province, Province, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(o.City, City, StringComparison.OrdinalIgnoreCase);
        }
    }
}
