using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RadioGo
{
    /// <summary>The weather at the chosen place, from PriraRa's server.</summary>
    internal static class Weather
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A place, saved in the settings as "Name|lat|lon".</summary>
        public sealed class Place
        {
            public string Name = "";
            public double Lat, Lon;

            public string ToLine()
            {
                return Name.Replace("|", "/") + "|" + Lat.ToString("0.######", Inv) + "|" + Lon.ToString("0.######", Inv);
            }

            /// <summary>Null for an empty or broken line.</summary>
            public static Place FromLine(string line)
            {
                var f = (line ?? "").Split('|');
                double lat, lon;
                if (f.Length < 3 || f[0].Trim().Length == 0
                    || !double.TryParse(f[1], NumberStyles.Float, Inv, out lat)
                    || !double.TryParse(f[2], NumberStyles.Float, Inv, out lon)) return null;
                return new Place { Name = f[0].Trim(), Lat = lat, Lon = lon };
            }
        }

        /// <summary>The places with this name. Throws when the server gives no proper answer.</summary>
        public static List<Place> Search(string name)
        {
            var a = Online.Get("/weather/places?q=" + Uri.EscapeDataString(name));
            if (!a.Ok) throw new IOException(a.Message);
            return a.Lines("places").Select(Place.FromLine).Where(p => p != null).ToList();
        }

        /// <summary>One sentence to speak, such as "Davao City: 31 degrees, partly cloudy, wind 12 kilometres an hour."</summary>
        public static string Now(Place p)
        {
            var a = Online.Get("/weather?lat=" + p.Lat.ToString("0.######", Inv) + "&lon=" + p.Lon.ToString("0.######", Inv));
            if (!a.Ok) throw new IOException(a.Message);
            string sky = a.Text("description").Trim();
            return p.Name + ": " + Whole(a, "temperature") + " degrees" + (sky.Length > 0 ? ", " + sky : "") +
                ", wind " + Whole(a, "wind") + " kilometres an hour.";
        }

        private static string Whole(Online.Answer a, string key)
        {
            object v;
            if (!a.Json.TryGetValue(key, out v) || v == null) throw new IOException("The weather answer has no " + key + ".");
            return Math.Round(Convert.ToDouble(v, Inv)).ToString("0", Inv);
        }
    }
}
