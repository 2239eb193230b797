using System;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe;

// The single reading path for the autonomous runaway tunables. Current reads the live cache;
// Use replaces it.
//
// A user setting strictly overrides the authored default. The floor alone clamps, and a
// clamp is reported (requested + clamped in the wire shape).
internal static class AutonomousBudgets
{
    // Default rateWindowSeconds = the envelope window expressed in seconds.
    private static readonly int DefaultRateWindowSeconds =
        (int)AutonomousEnvelope.RateWindow.TotalSeconds;

    internal const string PerWriteCeiling = "perWriteCeiling";
    // Own ceiling for the delete class: 0 = every delete confirms, N>0 = N per write.
    internal const string DeletePerWriteCeiling = "deletePerWriteCeiling";
    internal const string RateMaxWrites = "rateMaxWrites";
    internal const string RateWindowSeconds = "rateWindowSeconds";
    internal const string SessionWriteBudget = "sessionWriteBudget";
    internal const string SessionElementBudget = "sessionElementBudget";

    /// <summary>
    /// Floor is the lowest accepted user value. Switchable false forces the lever on regardless of
    /// stored bits.
    /// </summary>
    internal sealed record Spec(string Name, int Default, int Floor, bool DefaultEnabled = true, bool Switchable = true);

    // Six levers, each with a value and an on/off bit. The rate window is not switchable.
    internal static readonly IReadOnlyList<Spec> All = new[]
    {
        new Spec(PerWriteCeiling, 500, 0, DefaultEnabled: false),
        // Own ceiling for the delete class. 0 = every delete confirms, any N>0 = N per write.
        new Spec(DeletePerWriteCeiling, 25, 0),
        // Autonomous-write volume caps (per session).
        new Spec(RateMaxWrites, 180, 0),
        new Spec(RateWindowSeconds, DefaultRateWindowSeconds, DefaultRateWindowSeconds, Switchable: false),
        // Autonomous-write runaway caps (per session; 0-floor = "no cap"), off by default.
        new Spec(SessionWriteBudget, 2000, 0, DefaultEnabled: false),
        new Spec(SessionElementBudget, 20000, 0, DefaultEnabled: false),
    };

    internal readonly record struct Budget(int Value, string Source, long? Requested = null, bool Enabled = true)
    {
        /// <summary>The user's value could not apply as given (Requested carries the clamp signal).</summary>
        internal bool Clamped => Requested is not null;
    }

    // A user Value always wins over the authored Default, above or below it; only the
    // floor (and the int range) clamps.
    internal static Budget Resolve(Spec spec, long? user)
        => Resolve(spec, user, null);

    // The on-bit overload: a stored bit wins; otherwise a user value or the lever's default
    // enables it. Non-switchable levers are always on.
    internal static Budget Resolve(Spec spec, long? user, bool? enabled)
    {
        // Non-switchable levers ignore any stored bit. For a switchable lever with no stored bit,
        // setting a value turns it on: a user sessionWriteBudget of 1500 enables a lever that is
        // off by default.
        bool on = spec.Switchable ? enabled ?? (user is not null || spec.DefaultEnabled) : true;
        string source;
        long value;
        if (user is null)
        {
            (value, source) = (spec.Default, "default");
        }
        else if ((value = user.Value) < spec.Floor)
        {
            // The source stays "user" on a clamp, and Requested carries the clamp signal. For the
            // rate window the floor equals the default, so a user value can only lengthen the
            // window.
            return new Budget(spec.Floor, "user", user, on); // floor clamp, signalled
        }
        else
        {
            source = "user";
            // Values above the int range are capped and also keep Requested: 3,000,000,000
            // resolves to 2,147,483,647.
            if (value > int.MaxValue)
                return new Budget(int.MaxValue, source, user, on);
        }
        // Requested stays null on this path, so Wire reports no clamp here.
        return new Budget((int)value, source, Enabled: on);
    }

    // The single reading path — everyone calls this; nobody duplicates a default literal.
    internal static Effective Resolve(IReadOnlyDictionary<string, long?> stored)
        => Resolve(stored, null);

    internal static Effective Resolve(IReadOnlyDictionary<string, long?> stored,
        IReadOnlyDictionary<string, bool>? enabled)
    {
        var byName = new Dictionary<string, Budget>(StringComparer.Ordinal);
        foreach (var spec in All)
        {
            // A missing key leaves user null, the same as a stored null, and the lever resolves to
            // its default.
            stored.TryGetValue(spec.Name, out var user);
            // A lever absent from the enabled map gets null, so the default on-bit rules apply.
            bool? on = enabled is not null && enabled.TryGetValue(spec.Name, out var b)
                ? b
                : null;
            byName[spec.Name] = Resolve(spec, user, on);
        }
        return new Effective(byName);
    }

    // Process-wide value: volatile guarantees visibility of the assigned reference.
    internal static Effective Current => _current;
    /// <summary>
    /// Static initializers run in textual order. This line must stay after All, which Resolve
    /// iterates, and before _current, which starts from it.
    /// </summary>
    internal static readonly Effective Defaults = Resolve(new Dictionary<string, long?>(StringComparer.Ordinal));
    private static volatile Effective _current = Defaults;

    /// <summary>
    /// The whole set is swapped at once. Callers that already read Current keep the earlier set.
    /// </summary>
    internal static void Use(Effective budgets) => _current = budgets;

    // The wire shape: effective value plus provenance — default / user — and the value the
    // user tried when it was clamped.
    internal static Dictionary<string, object> Wire(Effective budgets)
    {
        var map = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var spec in All)
        {
            // Every lever in All must be present. An Effective built by Resolve always has them
            // all.
            var b = budgets.ByName[spec.Name];
            var row = new Dictionary<string, object>
            {
                ["value"] = b.Value,
                ["source"] = b.Source,
                ["enabled"] = b.Enabled,
            };
            // clamped appears only together with requested; there is never a clamped:false field.
            if (b.Requested is { } tried) { row["requested"] = tried; row["clamped"] = true; }
            map[spec.Name] = row;
        }
        return map;
    }

    // Deletes always confirm without the grant, or when the delete lever is on with a 0 ceiling.
    internal static bool DeleteAlwaysConfirms(bool grantHeld, Effective budgets)
        => !grantHeld
            || (budgets.On(DeletePerWriteCeiling) && budgets.Delete == 0);

    // Moves always confirm without the grant, or when the per-write lever is on with a 0 ceiling.
    internal static bool MoveAlwaysConfirms(bool grantHeld, Effective budgets)
        => !grantHeld || (budgets.On(PerWriteCeiling) && budgets.PerWrite == 0);

    internal sealed class Effective
    {
        internal Effective(IReadOnlyDictionary<string, Budget> byName) => ByName = byName;
        internal IReadOnlyDictionary<string, Budget> ByName { get; }
        /// <summary>
        /// With a map built by Resolve, an unknown name throws rather than reading as off.
        /// </summary>
        internal bool On(string name) => ByName[name].Enabled;
        internal int PerWrite => ByName[PerWriteCeiling].Value;
        internal int Delete => ByName[DeletePerWriteCeiling].Value;
        internal int RateMax => ByName[RateMaxWrites].Value;
        internal int RateWindowSec => ByName[RateWindowSeconds].Value;
        /// <summary>
        /// The value is widened to long before multiplying, because a window of int.MaxValue
        /// seconds would overflow int.
        /// </summary>
        internal long RateWindowMs => (long)ByName[RateWindowSeconds].Value * 1000L;
        internal int SessionWrites => ByName[SessionWriteBudget].Value;
        internal int SessionElements => ByName[SessionElementBudget].Value;
    }
}
