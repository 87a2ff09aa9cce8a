using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RadioGo
{
    /// <summary>
    /// Understands a spoken command, such as "play Love Radio" or "sleep in 30 minutes", and finds
    /// the station it names.
    /// </summary>
    internal static class Voice
    {
        public enum Kind { Unknown, Play, Stop, Resume, Next, Previous, VolumeUp, VolumeDown, RecordStart, RecordStop, WhatsPlaying, Weather, Last, Sleep, Favorite }

        /// <summary>
        /// What holds the station words of a Play, or what was heard for Unknown. Number is the
        /// minutes of a Sleep (0 turns it off) or the favorite's number.
        /// </summary>
        public sealed class Cmd
        {
            public Kind Kind;
            public string What = "";
            public int Number;
        }

        /// <summary>Sure is true only when the match leaves no doubt.</summary>
        public sealed class Found
        {
            public Station Station;
            public bool Sure;
        }

        /// <summary>The lists a spoken station is looked for in.</summary>
        public interface IStations
        {
            List<Station> Favorites { get; }
            List<Station> History { get; }
            List<Group> Countries();
            List<Group> Genres();
            List<Station> ByCountry(string code);
            List<Station> ByGenre(string tag);
            List<Station> Search(string words);
            List<Station> ByPlace(string words);
        }

        private static readonly string[] Small = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
            "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        private static readonly string[] Tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

        public static Cmd Parse(string text)
        {
            string t = Words(text);
            var heard = new Cmd { What = (text ?? "").Trim() };
            if (Is(t, "stop recording", "stop the recording", "end recording")) return new Cmd { Kind = Kind.RecordStop };
            if (Is(t, "start recording", "record", "record this", "start a recording")) return new Cmd { Kind = Kind.RecordStart };
            if (Is(t, "stop", "stop it", "stop the radio", "stop playing", "pause")) return new Cmd { Kind = Kind.Stop };
            if (Is(t, "play", "resume", "continue", "start", "play again")) return new Cmd { Kind = Kind.Resume };
            if (Is(t, "next", "next station", "next one", "next favorite")) return new Cmd { Kind = Kind.Next };
            if (Is(t, "previous", "previous station", "previous one", "previous favorite")) return new Cmd { Kind = Kind.Previous };
            if (Is(t, "volume up", "louder", "turn it up", "turn up the volume")) return new Cmd { Kind = Kind.VolumeUp };
            if (Is(t, "volume down", "quieter", "softer", "turn it down", "turn down the volume")) return new Cmd { Kind = Kind.VolumeDown };
            if (Is(t, "what is playing", "whats playing", "what station is this", "what is this station")) return new Cmd { Kind = Kind.WhatsPlaying };
            if ((" " + t + " ").Contains(" weather ")) return new Cmd { Kind = Kind.Weather };
            if (Is(t, "last station", "the last station", "play the last station", "play last station", "play the last one")) return new Cmd { Kind = Kind.Last };

            var sleep = Regex.Match(t, @"^(?:set (?:the )?)?sleep(?: timer)?(?: (?:in|after|for))? (.+)$");
            if (sleep.Success)
            {
                string rest = sleep.Groups[1].Value;
                if (Is(rest, "off", "stop", "cancel")) return new Cmd { Kind = Kind.Sleep, Number = 0 };
                int minutes = Minutes(rest);
                return minutes > 0 ? new Cmd { Kind = Kind.Sleep, Number = minutes } : heard;
            }
            if (Is(t, "cancel the sleep timer", "turn off the sleep timer", "sleep timer off")) return new Cmd { Kind = Kind.Sleep, Number = 0 };

            var fav = Regex.Match(t, @"^(?:play )?(?:my )?favou?rite (?:number )?(.+)$");
            if (fav.Success)
            {
                int n = Number(fav.Groups[1].Value);
                return n > 0 ? new Cmd { Kind = Kind.Favorite, Number = n } : heard;
            }

            // The station words keep the case they were heard in; only the end's punctuation goes.
            var play = Regex.Match(heard.What, @"^(?:play|listen to|put on|tune in to|tune to)\s+(.+)$", RegexOptions.IgnoreCase);
            if (play.Success && Words(play.Groups[1].Value).Length > 0)
                return new Cmd { Kind = Kind.Play, What = play.Groups[1].Value.Trim().TrimEnd('.', '!', '?', ',').Trim() };
            return heard;
        }

        /// <summary>
        /// The station that spoken words name: a favorite or history name first, then a catalog
        /// station of that name, "genre from country", "radio in place", a genre, and last a
        /// search. Null when nothing is found.
        /// </summary>
        public static Found Find(string what, IStations st)
        {
            string w = Words(what);
            if (w.Length == 0) return null;
            var mine = st.Favorites.Concat(st.History).ToList();
            var named = mine.FirstOrDefault(s => Words(s.Name) == w) ?? st.Search(w).FirstOrDefault(s => Words(s.Name) == w);
            if (named != null) return new Found { Station = named, Sure = true };

            var from = Regex.Match(w, @"^(.+?) from (?:the )?(.+)$");
            if (from.Success)
            {
                var country = st.Countries().FirstOrDefault(g => SameCountry(g, from.Groups[2].Value));
                if (country != null)
                {
                    var inCountry = st.ByCountry(country.Code);
                    var tag = Genre(from.Groups[1].Value, st);
                    if (tag != null)
                    {
                        var urls = new HashSet<string>(inCountry.Select(s => s.Url), StringComparer.OrdinalIgnoreCase);
                        inCountry = st.ByGenre(tag).Where(s => urls.Contains(s.Url)).ToList();
                    }
                    else if (!Is(from.Groups[1].Value, "radio", "a station", "stations", "music", "something")) inCountry.Clear();
                    if (inCountry.Count > 0) return new Found { Station = inCountry[0], Sure = true };
                }
            }

            var place = Regex.Match(w, @"^(?:.+ )?in (?:the )?(.+)$");
            if (place.Success)
            {
                var there = st.ByPlace(place.Groups[1].Value);
                if (there.Count > 0) return new Found { Station = there[0], Sure = true };
            }

            var genre = Genre(w, st);
            var ofGenre = genre != null ? st.ByGenre(genre) : new List<Station>();
            if (ofGenre.Count > 0) return new Found { Station = ofGenre[0], Sure = true };

            // Only part of a name: MainForm asks "Did you mean ...?".
            var guess = mine.FirstOrDefault(s => (" " + Words(s.Name) + " ").Contains(" " + w + " ")) ?? st.Search(w).FirstOrDefault();
            return guess == null ? null : new Found { Station = guess, Sure = false };
        }

        /// <summary>The genre tag that words such as "christian music" or "news" name, or null.</summary>
        private static string Genre(string words, IStations st)
        {
            var tags = st.Genres();
            string bare = Regex.Replace(words, @" (music|radio|stations?)$", "");
            var g = tags.FirstOrDefault(x => Words(x.Code) == words) ?? tags.FirstOrDefault(x => Words(x.Code) == bare);
            return g == null ? null : g.Code;
        }

        private static bool SameCountry(Group g, string words)
        {
            string name = Words(g.Name);
            return name == words || (name.StartsWith("the ") && name.Substring(4) == words) || Words(g.Code) == words;
        }

        /// <summary>Lowercase words of letters and digits, one space apart; "What's" becomes "whats".</summary>
        private static string Words(string text)
        {
            var b = new StringBuilder();
            foreach (char c in (text ?? "").ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c)) b.Append(c);
                else if (c != '\'' && c != '\u2019') b.Append(' ');
            }
            return string.Join(" ", b.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static bool Is(string words, params string[] phrases) { return phrases.Contains(words); }

        /// <summary>"30 minutes", "thirty", "an hour", "two hours", "half an hour"; 0 when there is no time.</summary>
        private static int Minutes(string words)
        {
            if (Regex.IsMatch(words, @"^(a |an )?half (an )?hour$")) return 30;
            var m = Regex.Match(words, @"^(.+?)(?: (minutes?|mins?|hours?))?$");
            int n = Number(m.Groups[1].Value);
            if (n <= 0) return 0;
            return m.Groups[2].Value.StartsWith("hour") ? n * 60 : n;
        }

        /// <summary>A number said as digits or words up to ninety-nine ("forty five", "a"); -1 when it is none.</summary>
        private static int Number(string words)
        {
            words = words.Trim();
            int n;
            if (int.TryParse(words, out n)) return n;
            if (words == "a" || words == "an") return 1;
            var parts = words.Split(' ');
            int tens = Array.IndexOf(Tens, parts[0]);
            int small = Array.IndexOf(Small, parts[parts.Length - 1]);
            if (parts.Length == 1) return tens >= 2 ? tens * 10 : small;
            return parts.Length == 2 && tens >= 2 && small >= 1 && small <= 9 ? tens * 10 + small : -1;
        }
    }
}
