using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dralelor.RevitPlugin.Update
{
    /// <summary>
    /// Whether an announced version is actually an upgrade, and how it is ranked.
    ///
    /// SemVer-style precedence rules:
    ///  • major.minor.patch are non-negative integers compared numerically;
    ///  • a version carrying a PRE-RELEASE tag sorts BEFORE the same core
    ///    without one — that is why every <c>-dev</c> build loses to the
    ///    matching release;
    ///  • pre-release IDENTIFIERS are compared one by one: an identifier of
    ///    all digits is an integer compared NUMERICALLY (<c>beta.11 > beta.2</c>),
    ///    any other identifier compares ASCII-lexically, numeric identifiers
    ///    sort below alphanumeric ones, and when all shared identifiers are
    ///    equal the longer pre-release sorts higher.
    /// </summary>
    public static class UpdateComparison
    {
        /// <summary>
        /// Reports an update only when <paramref name="latest"/> is strictly
        /// greater than <paramref name="current"/>.
        /// </summary>
        /// <remarks>
        /// A build whose version is the unstamped dev sentinel (what
        /// <see cref="IsDevSentinel"/> matches) never takes an update:
        /// compared numerically it would sort below any real version and
        /// every release would look like an upgrade.
        /// </remarks>
        public static UpdateDecision Evaluate(string current, string latest, string? serverSeverity)
        {
            // Checked before parsing: TryParse would accept the bare 0.0.0.
            if (IsDevSentinel(current))
                return new UpdateDecision(false, UpdateSeverity.Optional);

            // If either side fails to parse, there is no update.
            if (!TryParse(current, out SemVer cur) || !TryParse(latest, out SemVer lat))
                return new UpdateDecision(false, UpdateSeverity.Optional);

            // Equal versions are not an upgrade. For example, with current 1.4.0, latest
            // 1.4.0-rc.1 sorts below it and reports none.
            if (Compare(lat, cur) <= 0)
                return new UpdateDecision(false, UpdateSeverity.Optional);

            // Unknown or missing severity is treated as recommended.
            var severity = ParseSeverity(serverSeverity) ?? UpdateSeverity.Recommended;
            return new UpdateDecision(true, severity);
        }

        /// <summary>
        /// True when <paramref name="current"/> is below the minimum
        /// supported version. Not consulted from <see cref="Evaluate"/>.
        /// </summary>
        /// <remarks>
        /// An unstamped dev build is never below the floor: the sentinel
        /// would otherwise sort below any real floor.
        /// </remarks>
        public static bool IsBelowMinSupported(string current, string minSupported)
        {
            // The sentinel is checked first for the same reason as in Evaluate. An unparsable
            // current or floor also reports not below.
            if (IsDevSentinel(current))
                return false;
            if (!TryParse(current, out SemVer cur) || !TryParse(minSupported, out SemVer mn))
                return false;
            return Compare(cur, mn) < 0;
        }

        internal static UpdateSeverity? ParseSeverity(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            // Surrounding whitespace and case are ignored, so " Mandatory " maps to Mandatory.
            switch (s.Trim().ToLowerInvariant())
            {
                case "optional": return UpdateSeverity.Optional;
                case "recommended": return UpdateSeverity.Recommended;
                case "mandatory": return UpdateSeverity.Mandatory;
                default: return null; // unknown severity — caller decides the default
            }
        }

        /// <summary>
        /// The unstamped dev sentinel: an empty version, <c>0.0.0-local</c>,
        /// <c>0.0.0</c> or <c>local</c>. Stamped dev builds (<c>0.1.0-dev</c>,
        /// <c>0.1.0-dev.abc1234</c>, …) compare like any other prerelease
        /// build. Case-insensitive on "local"; matched by EXACT string so no
        /// versions which merely begin with "local" are swept up.
        /// </summary>
        internal static bool IsDevSentinel(string v)
        {
            if (string.IsNullOrWhiteSpace(v))
                return true;
            string trimmed = v.Trim();
            // Exact matches only. "0.0.0-LOCAL" is not the sentinel, while "LOCAL" is.
            return trimmed == "0.0.0-local"
                || trimmed == "0.0.0"
                || trimmed.Equals("local", StringComparison.OrdinalIgnoreCase);
        }

        internal readonly struct SemVer
        {
            public readonly int Major, Minor, Patch;
            public readonly string[] Pre; // empty when no pre-release tag

            public SemVer(int major, int minor, int patch, string[] pre)
            {
                Major = major;
                Minor = minor;
                Patch = patch;
                Pre = pre;
            }
        }

        /// <summary>
        /// Parses "MAJOR.MINOR.PATCH[-PRERELEASE][+BUILD]". A leading "v" is
        /// tolerated and build metadata ignored. Returns false for anything
        /// not meeting the grammar — the caller then treats the announcement
        /// as not-an-upgrade, so a malformed value can never trigger the
        /// update UI.
        /// </summary>
        internal static bool TryParse(string s, out SemVer v)
        {
            v = default;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            string t = s.Trim();
            // Only one leading "v" is dropped, so "vv1.0.0" then fails the core check.
            if (t.Length > 0 && (t[0] == 'v' || t[0] == 'V'))
                t = t.Substring(1);

            // build metadata never participates in precedence
            int plus = t.IndexOf('+');
            if (plus >= 0)
                t = t.Substring(0, plus);

            string core, preRaw;
            // This splits at the first '-', so later hyphens stay in the pre-release: "1.2.3-rc-1"
            // gives the single identifier "rc-1". Build metadata is already gone, so a '-' after
            // '+' never counts here.
            int dash = t.IndexOf('-');
            if (dash >= 0)
            {
                core = t.Substring(0, dash);
                preRaw = t.Substring(dash + 1);
            }
            else
            {
                core = t;
                preRaw = string.Empty;
            }

            string[] parts = core.Split('.');
            if (parts.Length != 3)
                return false;
            // NumberStyles.None rejects signs and spaces. Values above int.MaxValue fail to parse.
            if (!TryNonNegInt(parts[0], out int major)
                || !TryNonNegInt(parts[1], out int minor)
                || !TryNonNegInt(parts[2], out int patch))
                return false;

            string[] pre;
            if (preRaw.Length == 0)
            {
                pre = Array.Empty<string>();
            }
            else
            {
                pre = preRaw.Split('.');
                foreach (var id in pre)
                {
                    // SemVer: empty identifier = malformed
                    if (id.Length == 0)
                        return false;
                    // Identifier characters are not policed; unknown
                    // characters sort as ordinary string identifiers.
                }
            }

            // Example: "v1.2.3-beta.2+build.5" gives 1, 2, 3 with Pre ["beta", "2"].
            v = new SemVer(major, minor, patch, pre);
            return true;
        }

        // Non-negative integers only: no sign, whitespace or separators.
        private static bool TryNonNegInt(string s, out int n) =>
            int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n);

        /// <returns>negative / zero / positive like IComparer.</returns>
        internal static int Compare(in SemVer a, in SemVer b)
        {
            int c = a.Major.CompareTo(b.Major);
            if (c != 0) return c;
            c = a.Minor.CompareTo(b.Minor);
            if (c != 0) return c;
            c = a.Patch.CompareTo(b.Patch);
            if (c != 0) return c;

            // From here on the cores are equal.
            bool aPre = a.Pre.Length > 0, bPre = b.Pre.Length > 0;
            if (!aPre && !bPre)
                return 0;
            if (!aPre)
                return 1;  // the release sorts ABOVE any of its prereleases
            if (!bPre)
                return -1;

            // Examples: 1.0.0-alpha < 1.0.0-alpha.1 by length, and beta.2 < beta.11 numerically at
            // index 1.
            int aLen = a.Pre.Length, bLen = b.Pre.Length, shared = Math.Min(aLen, bLen);
            for (int i = 0; i < shared; i++)
            {
                c = ComparePreIdentifier(a.Pre[i], b.Pre[i]);
                if (c != 0) return c;
            }
            return aLen.CompareTo(bLen); // longer pre-release sorts higher when equal so far
        }

        private static int ComparePreIdentifier(string x, string y)
        {
            bool xNum = IsAllDigits(x), yNum = IsAllDigits(y);
            if (xNum && yNum)
            {
                // Leading zeros parse away, so "007" ranks equal to "7".
                if (ulong.TryParse(x, out ulong xn) && ulong.TryParse(y, out ulong yn))
                    return xn.CompareTo(yn);
                // Overflow beyond ulong: compare the magnitudes without
                // leading zeros, by length then digits
                string xt = x.TrimStart('0'), yt = y.TrimStart('0');
                // Identifiers beyond ulong.MaxValue (20 or more significant digits) come here.
                // After trimming zeros, the longer digit string is the larger number; equal
                // lengths compare digit by digit.
                if (xt.Length != yt.Length)
                    return xt.Length.CompareTo(yt.Length);
                return string.CompareOrdinal(xt, yt);
            }
            // per SemVer, NUMERIC identifiers always have LOWER precedence
            // than alphanumeric ones
            if (xNum)
                return -1;
            if (yNum)
                return 1;
            return string.CompareOrdinal(x, y);
        }

        private static bool IsAllDigits(string s)
        {
            // An empty string never counts as numeric.
            if (s.Length == 0)
                return false;
            foreach (var ch in s)
            {
                if (ch < '0' || ch > '9')
                    return false;
            }
            return true;
        }
    }
}
