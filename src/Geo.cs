namespace JalsaNex;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A server's address to the country it is in.
/// </summary>
public static class Geo
{
    /// <summary>
    /// Answers older than this many days are asked again.
    /// </summary>
    private const int Days = 30;

    /// <summary>
    /// Answers by address, kept on disk for `Days`.
    /// </summary>
    private static Dictionary<string, KeyValuePair<string, DateTime>> known;
    private static readonly object Gate = new object();
    private static string CacheFile =>
        Path.Combine(Path.Combine(Market.DataFolder, "Cache"), "countries.txt");

    /// <summary>
    /// The two-letter country code of this address, from the cache or from one
    /// of two services asked in turn; "" when neither one answered.
    /// </summary>
    public static string Country(IPAddress address)
    {
        string key = address.ToString();
        // Gate covers only the cache, not the web requests, so other addresses are not held up.
        // Two lookups of one address may both ask, and the later answer wins.
        lock (Gate)
        {
            Load();
            if (known.TryGetValue(key, out var seen) &&
                (DateTime.UtcNow - seen.Value).TotalDays < Days)
            {
                return seen.Key;
            }
        }
        string code = Ask("https://api.country.is/" + key);
        if (code.Length == 0)
        {
            code = Ask("https://ipwho.is/" + key + "?fields=country_code");
        }
        // A failed lookup is not cached, so the address is asked again next time.
        if (code.Length == 0)
        {
            return "";
        }
        lock (Gate)
        {
            known[key] = new KeyValuePair<string, DateTime>(code, DateTime.UtcNow);
            // The whole file is rewritten on every new answer.
            Save();
        }
        return code;
    }

    /// <summary>
    /// The two-letter code in a service's `country` or `country_code` field,
    /// upper-cased; anything else is "".
    /// </summary>
    public static string CodeFrom(string reply)
    {
        // {"country":"de"} gives "DE". Only the first match counts, and a null reply gives "".
        Match match = CodePattern.Match(reply ?? "");
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
    }

    private static string Ask(string url)
    {
        try
        {
            // Only these three error types become "", which lets Country try the other service.
            return CodeFrom(Encoding.UTF8.GetString(Market.Fetch(url, 4 * 1024, 8000)));
        }
        catch (WebException)
        {
            return "";
        }
        catch (MarketException)
        {
            return "";
        }
        catch (IOException)
        {
            return "";
        }
    }

    /// <summary>One flag picture per country.</summary>
    public static byte[] Flag(string code)
        => Market.Picture("https://flagsapi.com/" + code + "/flat/64.png");

    /// <summary>The English name for a two-letter code, or the code itself.</summary>
    public static string CountryName(string code)
    {
        try
        {
            return new RegionInfo(code).EnglishName;
        }
        catch (ArgumentException)
        {
            return code;
        }
    }

    private static void Load()
    {
        if (known != null)
        {
            return;
        }
        // Assigned before reading, so a failed read leaves an empty cache for the rest of the
        // process rather than being retried.
        known = new Dictionary<string, KeyValuePair<string, DateTime>>();
        try
        {
            if (!File.Exists(CacheFile))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(CacheFile, Encoding.ASCII))
            {
                // One line per address: the address, its code and the day it was learned. Lines of
                // any other shape are skipped.
                string[] row = line.Split(' ');
                if (row.Length == 3 && row[1].Length == 2 && DateTime.TryParseExact(row[2],
                    "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out DateTime seen))
                {
                    known[row[0]] = new KeyValuePair<string, DateTime>(row[1], seen);
                }
            }
        }
        catch (IOException)
        {
            // No cache: the next open asks again.
        }
    }

    private static void Save()
    {
        var rows = new List<string>();
        foreach (var pair in known)
        {
            // Stored at day precision, so after a reload an entry counts from the start of its day
            // and can expire up to a day early.
            rows.Add(pair.Key + " " + pair.Value.Key + " " +
                     pair.Value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            File.WriteAllLines(CacheFile, rows.ToArray(), Encoding.ASCII);
        }
        catch (IOException)
        {
            // Not cached: the next open asks again.
        }
        catch (UnauthorizedAccessException)
        {
            // Not cached: the next open asks again.
        }
    }

    private static readonly Regex CodePattern = new Regex(
        "\"(?:country|country_code)\"\\s*:\\s*\"([A-Za-z]{2})\"");
}
