/*
 * Resolves a VAST ad tag into one playable VastAd by fetching XML and scanning it with regexes.
 * Load picks an Ad element; while that element is a Wrapper, it follows the Wrapper's
 * VASTAdTagURI, adding impression, error, click and tracking URLs from every hop to the same
 * VastAd. At an inline ad it chooses an MP4 URL and reads the duration, skip offset and
 * click-through. FromCascade tries tags in order and returns the first that resolves. Some
 * failures fire the collected error pixels through Ping, with a code filled into [ERRORCODE].
 */
using System.Text.RegularExpressions;

namespace MideTro;

/// <summary>VAST 3/4 walker. GET the tag, scan with regex, follow Wrapper chains to an InLine,
/// optionally preferring the shortest creative in a pod.</summary>
public static class Vast
{
    /// <summary>
    /// The loop runs for depth 0 through 5, so there are at most six fetches: the original tag plus
    /// five redirects.
    /// </summary>
    const int MaxWrappers = 5;
    const RegexOptions Ri = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    static string Text(string s) { var m = Regex.Match(s, @"<!\[CDATA\[(.*?)\]\]>", Ri); return System.Net.WebUtility.HtmlDecode((m.Success ? m.Groups[1].Value : s).Trim()); }
    static List<string> All(string xml, string tag) => Regex.Matches(xml, $@"<{tag}(?:\s[^>]*)?>(.*?)</{tag}>", Ri).Select(m => Text(m.Groups[1].Value)).Where(t => t != "").ToList();
    /// <summary>
    /// Parses h:mm:ss with optional fractional seconds. For example, "00:01:30.5" gives 0*3600 +
    /// 1*60 + 30.5 = 90.5. Any other shape gives null.
    /// </summary>
    static double? Hms(string? s) { var m = Regex.Match(s?.Trim() ?? "", @"^(\d+):(\d+):(\d+(?:\.\d+)?)$"); return m.Success ? double.Parse(m.Groups[1].Value) * 3600 + double.Parse(m.Groups[2].Value) * 60 + double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) : null; }
    /// <summary>
    /// A missing or unparsable Duration yields the 1e9 sentinel, so such ads sort last under
    /// preferShort.
    /// </summary>
    static double Seconds(string ad) { var m = Regex.Match(ad, @"<Duration>\s*([^<]+?)\s*</Duration>", Ri); return Hms(m.Success ? m.Groups[1].Value : null) ?? 1e9; }
    static IEnumerable<string> Files(string ad) => Regex.Matches(ad, @"<MediaFile[\s>].*?</MediaFile>", Ri).Select(m => m.Value);
    static bool IsMp4(string f) => !Regex.IsMatch(f, @"apiFramework\s*=\s*[""']VPAID[""']", Ri) && Regex.IsMatch(f, @"type\s*=\s*[""']video/mp4[""']", Ri);

    static string? Pick(string xml, bool preferShort)
    {
        // Keeps only Ad elements that are wrappers or that hold at least one MP4 file not marked
        // VPAID.
        var ads = Regex.Matches(xml, @"<Ad[\s>].*?</Ad>", Ri).Select(m => m.Value)
            .Where(a => Regex.IsMatch(a, @"<Wrapper[\s>]", Ri) || Files(a).Any(IsMp4)).ToList();
        if (ads.Count == 0) return null;
        // MinBy returns the first ad with the smallest duration.
        return preferShort ? ads.MinBy(Seconds) : ads[0];
    }

    static string BestMedia(string ad)
    {
        string best = ""; double bestScore = double.MinValue;
        foreach (var f in Files(ad).Where(IsMp4))
        {
            var width = Regex.Match(f, @"width\s*=\s*[""'](\d+)[""']", Ri);
            var url = Text(Regex.Replace(Regex.Replace(f, @"^<MediaFile[^>]*>", "", Ri), @"</MediaFile>$", "", Ri));
            // Media files whose content does not start with http are skipped. If none remain, the
            // result is "", which Load reports as error 403.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
            // The score is the negative distance from 1280, and a missing width counts as 0. For
            // example, width 1920 scores -640 and width 854 scores -426, so 854 wins. The strict >
            // keeps the earlier file on ties.
            double score = -Math.Abs((width.Success ? double.Parse(width.Groups[1].Value) : 0) - 1280); // closest to 1280 wide
            if (score > bestScore) { bestScore = score; best = url; }
        }
        return best;
    }

    static string Macro(string url, string? code = null)
    {
        // Cache-buster tokens become a random number from 0 to 99,999,999. [TIMESTAMP] becomes the
        // URL-escaped UTC time.
        var u = Regex.Replace(url, @"\[CACHEBUSTING\]|%%CACHEBUSTER%%|\[CACHEBUSTER\]", Random.Shared.Next(100000000).ToString())
                     .Replace("[TIMESTAMP]", Uri.EscapeDataString(DateTime.UtcNow.ToString("o")));
        return code == null ? u : u.Replace("[ERRORCODE]", code);
    }

    /// <summary>Log pixel that cannot fail the request.</summary>
    public static Task Ping(IEnumerable<string> urls, string? code = null) =>
        Task.WhenAll((urls ?? Array.Empty<string>()).Select(u =>
            Task.Run(async () => { try { using var r = await Site.Plain.GetAsync(Macro(u, code)); } catch { } })));

    static async Task<VastAd?> Load(string tag, bool preferShort)
    {
        var acc = new VastAd();
        var cur = tag;
        for (int depth = 0; depth <= MaxWrappers; depth++)
        {
            string xml;
            try { xml = await Site.Plain.GetStringAsync(Macro(cur)); } catch { xml = ""; }
            // Ping is not awaited. The error list holds only URLs from earlier hops, so a failure
            // on the first fetch pings nothing.
            if (xml == "") { Ping(acc.Errors, "301"); return null; } // timeout, empty response
            var ad = Pick(xml, preferShort);
            if (ad == null) { Ping(acc.Errors, "303"); return null; } // empty after every redirect
            acc.Impressions.AddRange(All(ad, "Impression"));
            acc.Errors.AddRange(All(ad, "Error"));
            acc.ClickTracking.AddRange(All(ad, "ClickTracking"));
            foreach (Match t in Regex.Matches(ad, @"<Tracking\s+[^>]*event\s*=\s*[""']([^""']+)[""'][^>]*>(.*?)</Tracking>", Ri))
            {
                var u = Text(t.Groups[2].Value);
                if (u == "") continue;
                // Tracking URLs are grouped by their event attribute, and URLs from each hop are
                // appended in order.
                if (!acc.Tracking.TryGetValue(t.Groups[1].Value, out var list)) acc.Tracking[t.Groups[1].Value] = list = new List<string>();
                list.Add(u);
            }

            if (Regex.IsMatch(ad, @"<Wrapper[\s>]", Ri))
            {
                var next = All(ad, "VASTAdTagURI").FirstOrDefault();
                // No error pixel is sent for a wrapper without a next URL.
                if (next == null) return null; // dead end
                cur = next; continue;
            }
            acc.MediaUrl = BestMedia(ad);
            if (acc.MediaUrl == "") { Ping(acc.Errors, "403"); return null; }
            var sec = Seconds(ad);
            // Falls back to 30 seconds when no usable Duration was found.
            acc.Duration = sec < 1e9 ? sec : 30;
            var so = Regex.Match(ad, @"<Linear\s[^>]*skipoffset\s*=\s*[""']([^""']+)[""']", Ri);
            // A percentage is taken of the duration. For example, "25%" of 20 seconds gives 5. Any
            // other value goes through Hms and can be null.
            if (so.Success) { var s = so.Groups[1].Value; acc.SkipOffset = s.EndsWith('%') ? acc.Duration * double.Parse(s.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture) / 100 : Hms(s); }
            acc.ClickThrough = All(ad, "ClickThrough").FirstOrDefault() ?? "";
            return acc;
        }
        // Reached only when the wrapper chain exceeds the depth limit, and nothing is pinged.
        return null;
    }

    /// <summary>First ad that loads from the given tags, or null.</summary>
    public static async Task<VastAd?> FromCascade(IEnumerable<string> tags, bool preferShort = false)
    {
        foreach (var t in tags)
        {
            // Exceptions and null results both move on to the next tag.
            try { var ad = await Load(t, preferShort); if (ad != null) return ad; }
            catch { }
        }
        return null;
    }
}
