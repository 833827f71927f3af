// Local stand-in for the tax service's .NET client (Avalara.AvaTax.RestClient), computing in-process.
// The small address and rate table shipped with the stand-in (invented rates, fixed over time),
// plus the street-line normaliser used by ResolveAddress.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Avalara.AvaTax.RestClient
{
    internal class ZipEntry
    {
        public string Zip, City, Region, County, SpecialName;
        public decimal Latitude, Longitude, StateRate, CountyRate, CityRate, SpecialRate;
    }

    internal class Jurisdiction
    {
        public JurisdictionType Type;
        public string Name, Region;
        public decimal Rate;
    }

    internal static class TaxTables
    {
        static ZipEntry Z(string zip, string city, string region, string county, decimal lat, decimal lon,
            decimal county_, decimal city_, decimal special, string specialName)
        {
            return new ZipEntry
            {
                Zip = zip, City = city, Region = region, County = county, Latitude = lat, Longitude = lon,
                StateRate = StateRates[region], CountyRate = county_, CityRate = city_, SpecialRate = special, SpecialName = specialName
            };
        }

        /// <summary>State rates; states without a postal-code row get a state-only calculation.</summary>
        internal static readonly Dictionary<string, decimal> StateRates = new Dictionary<string, decimal>
        {
            { "WA", 0.065m }, { "CA", 0.06m }, { "NY", 0.04m }, { "TX", 0.0625m },
            { "CO", 0.029m }, { "MN", 0.06875m }, { "FL", 0.06m }, { "IL", 0.0625m }, { "NJ", 0.06625m },
            { "PA", 0.06m }, { "GA", 0.04m }, { "AZ", 0.056m }, { "NV", 0.0685m },
            { "OR", 0m }, { "DE", 0m }, { "MT", 0m }, { "NH", 0m }
        };

        internal static readonly Dictionary<string, string> StateNames = new Dictionary<string, string>
        {
            { "WA", "WASHINGTON" }, { "CA", "CALIFORNIA" }, { "NY", "NEW YORK" }, { "TX", "TEXAS" },
            { "CO", "COLORADO" }, { "MN", "MINNESOTA" }, { "FL", "FLORIDA" }, { "IL", "ILLINOIS" }, { "NJ", "NEW JERSEY" },
            { "PA", "PENNSYLVANIA" }, { "GA", "GEORGIA" }, { "AZ", "ARIZONA" }, { "NV", "NEVADA" },
            { "OR", "OREGON" }, { "DE", "DELAWARE" }, { "MT", "MONTANA" }, { "NH", "NEW HAMPSHIRE" }
        };

        //                      zip      city             st    county           lat        long        county   city      special   special name
        internal static readonly List<ZipEntry> Zips = new List<ZipEntry>
        {
            Z("98101", "Seattle",       "WA", "King",          47.610150m, -122.334430m, 0.004m,  0.0205m,  0.014m,   "SOUND TRANSIT"),
            Z("98004", "Bellevue",      "WA", "King",          47.614870m, -122.203550m, 0.004m,  0.0175m,  0.014m,   "SOUND TRANSIT"),
            Z("99201", "Spokane",       "WA", "Spokane",       47.658780m, -117.426050m, 0.0015m, 0.0175m,  0.006m,   "SPOKANE PTBA"),
            Z("90012", "Los Angeles",   "CA", "Los Angeles",   34.061540m, -118.239120m, 0.0025m, 0.01m,    0.0225m,  "LOS ANGELES CO DISTRICT TAX"),
            Z("94105", "San Francisco", "CA", "San Francisco", 37.789900m, -122.394000m, 0.0025m, 0.01m,    0.01375m, "SAN FRANCISCO CO DISTRICT TAX"),
            Z("92101", "San Diego",     "CA", "San Diego",     32.719500m, -117.162800m, 0.0025m, 0.01m,    0.005m,   "SAN DIEGO CO DISTRICT TAX"),
            Z("10001", "New York",      "NY", "New York",      40.750740m, -73.997160m,  0m,      0.045m,   0.00375m, "METROPOLITAN COMMUTER TRANSPORTATION DISTRICT"),
            Z("12207", "Albany",        "NY", "Albany",        42.652580m, -73.751660m,  0.04m,   0m,       0m,       null),
            Z("14202", "Buffalo",       "NY", "Erie",          42.886320m, -78.877830m,  0.0475m, 0m,       0m,       null),
            Z("78701", "Austin",        "TX", "Travis",        30.270550m, -97.742590m,  0m,      0.01m,    0.01m,    "AUSTIN MTA TRANSIT"),
            Z("77002", "Houston",       "TX", "Harris",        29.756500m, -95.365300m,  0m,      0.01m,    0.01m,    "HOUSTON MTA TRANSIT"),
            Z("75201", "Dallas",        "TX", "Dallas",        32.787000m, -96.799400m,  0m,      0.01m,    0.01m,    "DALLAS MTA TRANSIT"),
        };

        internal static string Zip5(string postalCode)
        {
            var m = Regex.Match(postalCode ?? "", @"^\s*(\d{5})");
            return m.Success ? m.Groups[1].Value : (postalCode ?? "").Trim();
        }

        /// <summary>Two-letter code for a region given as a code or a full state name; "" if unknown.</summary>
        internal static string RegionCode(string region)
        {
            string r = (region ?? "").Trim().ToUpperInvariant();
            if (r.Length == 0 || StateNames.ContainsKey(r) || Zips.Any(z => z.Region == r)) return r;
            return StateNames.Where(x => x.Value == r).Select(x => x.Key).FirstOrDefault() ?? r;
        }

        internal static bool IsUs(string country)
        {
            string c = (country ?? "").Trim().ToUpperInvariant();
            return c == "" || c == "US" || c == "USA" || c == "UNITED STATES";
        }

        /// <summary>Row for a postal code (first five digits), or for city and region when no postal code is given.</summary>
        internal static ZipEntry Find(string postalCode, string city, string region)
        {
            string zip = Zip5(postalCode);
            if (zip.Length > 0) return Zips.FirstOrDefault(z => z.Zip == zip);
            string r = RegionCode(region), c = (city ?? "").Trim();
            return Zips.FirstOrDefault(z => z.Region == r && string.Equals(z.City, c, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Taxing jurisdictions for an address: every level from the postal-code row when it matches the region;
        /// otherwise the state alone when the region is known; otherwise an AvaTaxError.
        /// </summary>
        internal static List<Jurisdiction> JurisdictionsFor(AddressLocationInfo a, string lineNumber)
        {
            if (a == null)
                throw AvaTaxError.Make(HttpStatusCode.BadRequest, "AddressNotGeocoded",
                    "Address not geocoded: line " + lineNumber + " has no ship-to or ship-from address", "addresses");
            // A non-US country is rejected with AddressNotGeocoded, whereas the real service also
            // calculates tax for other countries.
            if (!IsUs(a.country))
                throw AvaTaxError.Make(HttpStatusCode.BadRequest, "AddressNotGeocoded",
                    "Address not geocoded: country '" + a.country + "' is not covered by the local tax table", "addresses");
            string region = RegionCode(a.region);
            ZipEntry e = Find(a.postalCode, a.city, a.region);
            if (e != null && region.Length > 0 && region != e.Region) e = null;
            // A known state with no matching postal-code row gets no county, city or special
            // district rate, whereas the real service geocodes the address to its local
            // jurisdictions.
            if (e == null && region.Length > 0 && StateRates.ContainsKey(region))
                return new List<Jurisdiction> { new Jurisdiction { Type = JurisdictionType.State, Name = StateNames[region], Region = region, Rate = StateRates[region] } };
            if (e == null)
                throw AvaTaxError.Make(HttpStatusCode.BadRequest, "AddressNotGeocoded",
                    "Address not geocoded: " + string.Join(", ", new[] { a.line1, a.city, a.region, a.postalCode }.Where(x => !string.IsNullOrWhiteSpace(x))), "addresses");
            var list = new List<Jurisdiction>
            {
                new Jurisdiction { Type = JurisdictionType.State, Name = StateNames[e.Region], Region = e.Region, Rate = e.StateRate }
            };
            if (e.CountyRate != 0) list.Add(new Jurisdiction { Type = JurisdictionType.County, Name = e.County.ToUpperInvariant(), Region = e.Region, Rate = e.CountyRate });
            if (e.CityRate != 0) list.Add(new Jurisdiction { Type = JurisdictionType.City, Name = e.City.ToUpperInvariant(), Region = e.Region, Rate = e.CityRate });
            if (e.SpecialRate != 0) list.Add(new Jurisdiction { Type = JurisdictionType.Special, Name = e.SpecialName, Region = e.Region, Rate = e.SpecialRate });
            return list;
        }

        static readonly Dictionary<string, string> Abbrev = new Dictionary<string, string>
        {
            { "STREET", "St" }, { "AVENUE", "Ave" }, { "BOULEVARD", "Blvd" }, { "ROAD", "Rd" }, { "DRIVE", "Dr" },
            { "LANE", "Ln" }, { "PLACE", "Pl" }, { "COURT", "Ct" }, { "HIGHWAY", "Hwy" }, { "PARKWAY", "Pkwy" },
            { "SUITE", "Ste" }, { "APARTMENT", "Apt" }, { "NORTH", "N" }, { "SOUTH", "S" }, { "EAST", "E" }, { "WEST", "W" },
            { "NORTHEAST", "NE" }, { "NORTHWEST", "NW" }, { "SOUTHEAST", "SE" }, { "SOUTHWEST", "SW" }
        };
        static readonly HashSet<string> Directions = new HashSet<string> { "N", "S", "E", "W", "NE", "NW", "SE", "SW" };

        /// <summary>Collapses spaces, abbreviates street suffixes and directions, and applies the letter case.</summary>
        internal static string NormalizeLine(string line, TextCase? textCase)
        {
            // Works only by rule (spacing, a fixed abbreviation list and letter case) and checks
            // no postal data, whereas real address resolution matches the address against the
            // service's address data.
            if (string.IsNullOrWhiteSpace(line)) return line == null ? null : "";
            var words = Regex.Split(line.Trim().Trim('.', ','), @"\s+").Select(w =>
            {
                string key = w.TrimEnd('.', ',').ToUpperInvariant();
                string ab;
                string word = Abbrev.TryGetValue(key, out ab) ? ab : w.TrimEnd(',');
                if (textCase == TextCase.Upper) return word.ToUpperInvariant();
                string up = word.ToUpperInvariant();
                if (Directions.Contains(up)) return up;
                if (char.IsDigit(word[0])) return word.ToLowerInvariant();
                return word.Substring(0, 1).ToUpperInvariant() + word.Substring(1).ToLowerInvariant();
            });
            return string.Join(" ", words);
        }

        internal static string Case(string text, TextCase? textCase)
        {
            if (text == null) return null;
            return textCase == TextCase.Upper ? text.ToUpperInvariant()
                : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
        }

        /// <summary>A street line is accepted when it starts with a house number followed by a street name.</summary>
        internal static bool HasStreet(string line1)
        {
            // Checks only the pattern of a number followed by a word, not whether the street
            // exists, unlike the real service.
            return Regex.IsMatch(line1 ?? "", @"^\s*\d+[A-Za-z]?(-\d+)?\s+\S+");
        }
    }
}
