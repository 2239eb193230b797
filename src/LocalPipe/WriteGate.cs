/*
 * Decides whether an agent-initiated model write is refused, shown to a person for confirmation,
 * or applied automatically under a time-limited Autonomous grant, and then applies it and records
 * the result. The mode and all grant state are process-wide statics guarded by Lock. SetMode arms
 * or clears a grant, and CurrentAt demotes an expired or unentitled Autonomous back to Confirm
 * whenever the mode is read. Request handlers bracket each call with BeginRequest and EndRequest
 * so the claim helpers can see the caller. CommitWrite runs in a fixed order: the origin and
 * design-option refusals, the lockdown check, then either the Autonomous envelope or the confirm
 * modal, a second mode read, applyFn (optionally inside its own Revit transaction), and finally
 * the audit and its serialization.
 */
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using AuditLog = Dralelor.RevitPlugin.Logging.AgentWriteAudit;
using RevitTransaction = Autodesk.Revit.DB.Transaction;
using Dralelor.RevitPlugin.UI;
using System.Text;
using System.Text.Json;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Write gate for the embedded MCP tools.
///   • Confirm    — default. Every edit shows the native confirm modal; a human clicks Apply.
///   • Off        — agent requests are refused before touching the model.
///   • ReadOnly   — writes are refused, whoever asks.
///   • Autonomous — armed from the ribbon or a pairing, time-bounded, bound to one
///                  claimant; a write outside what the grant covers still confirms.
/// DRALELOR_WRITE_MODE can never turn Autonomous on; an unknown value fails closed to read_only.
/// </summary>
internal static class WriteGate
{
    /// <summary>
    /// Default grant window — 60 minutes. Overridable via DRALELOR_AUTONOMOUS_TTL_MINUTES
    /// (clamped 1–<see cref="MaxTtlMinutes"/>).
    /// </summary>
    private const int DefaultGrantTtlMinutes = 60;

    /// <summary>Grant-window ceiling, in minutes — 7 days.</summary>
    internal const int MaxTtlMinutes = 10080;

    /// <summary>
    /// An apply function may put this key in its audit dictionary to adopt a different undo name;
    /// RecordedUndoName removes it again before the audit is serialized.
    /// </summary>
    internal const string UndoNameKey = "undoName";
    /// <summary>
    /// Reason code shared by GrantFallback, ModalReasonId and ConfirmReasonText, so the modal log,
    /// the audit and the public reason all use the same identifier for a caller that does not hold
    /// the grant.
    /// </summary>
    internal const string GrantNotHeldCode = "grant_not_held";
    internal const string DatumCarveOutCode = "datum_carve_out";
    internal const string DivisionStateUnreadableCode = "division_state_unreadable";
    /// <summary>
    /// CommitWrite builds an audit dictionary, and WriteResult nests it under this key in the
    /// serialized bench_result envelope.
    /// </summary>
    internal const string WriteResultKey = "writeResult";
    /// <summary>
    /// Why-codes that NeedsPersonWhy returns and that NeedsPersonMessage turns into a sentence
    /// telling the user how to proceed.
    /// </summary>
    internal const string WhyInexactPreview = "inexact_preview";
    internal const string WhyUnsavedChanges = "unsaved_changes";

    /// <summary>
    /// This property re-resolves the environment variable on every read instead of caching it, so
    /// it always reflects the variable's current value.
    /// </summary>
    internal static int DefaultTtlMinutes => ResolveGrantTtlMinutes();

    /// <summary>Clamp a requested window to [1, MaxTtlMinutes] — the ceiling is what
    /// keeps a typo from becoming an effectively-immortal grant.</summary>
    internal static int ClampTtlMinutes(int minutes) => Math.Clamp(minutes, 1, MaxTtlMinutes);

    /// <summary>
    /// Effective default grant window: DRALELOR_AUTONOMOUS_TTL_MINUTES when set,
    /// clamped [1, 10080]; unset, empty, or unrecognized falls back to the
    /// 60-minute default (an unrecognized value is warned, never silently
    /// trusted — mirrors the DRALELOR_WRITE_MODE handling below).
    /// </summary>
    private static int ResolveGrantTtlMinutes()
    {
        // The value is trimmed first, so a setting such as " 30 " still parses as 30.
        string? raw = Environment.GetEnvironmentVariable("DRALELOR_AUTONOMOUS_TTL_MINUTES")?.Trim();
        if (string.IsNullOrEmpty(raw)) return DefaultGrantTtlMinutes;
        // A value that is not an integer, such as "1h", lands here. Negative and zero integers do
        // parse and reach the clamp below instead.
        if (!int.TryParse(raw, out int minutes))
        {
            Trace.TraceWarning($"[Dralelor.WriteGate] Unrecognized DRALELOR_AUTONOMOUS_TTL_MINUTES='{raw}' — " +
                               $"using the {DefaultGrantTtlMinutes}-minute default.");
            return DefaultGrantTtlMinutes;
        }
        // Example: "20000" clamps to 10080 minutes, which is seven days; "0" and "-5" both become
        // 1.
        return ClampTtlMinutes(minutes);
    }

    /// <summary>
    /// Every mode and grant field is read and written under this monitor. The per-request caller
    /// fields below are set by BeginRequest and EndRequest without taking it.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>
    /// The mode is Confirm until InitFromEnvironment or SetMode runs.
    /// </summary>
    private static WriteMode _mode = WriteMode.Confirm;

    // Grant clock: monotonic tick-count deadline plus its wall-clock twin.
    private static long _grantDeadlineTicks;
    /// <summary>
    /// The deadline is tracked as a TickCount64 tick count, so changing the wall clock neither
    /// stretches nor shortens a grant. The UTC twin is only shown, in ModeSnapshot and in the
    /// relay-claim log.
    /// </summary>
    private static DateTime? _grantDeadlineUtc;
    // The window the CURRENT grant was armed with — authoritative for expiry and
    // the remaining-time figure.
    private static long _grantTtlMs = ResolveGrantTtlMinutes() * 60L * 1000L;
    /// <summary>
    /// Tick count stamped by the last SetMode. GrantSecondsRemaining counts down from this value
    /// plus _grantTtlMs, not from _grantDeadlineTicks.
    /// </summary>
    private static long _grantedAtTicks;
    // Connection that armed the current grant (0 = none, -1 = any).
    private static long _armedConnId;
    // The pairing identity holding the current grant; null while unclaimed.
    private static string? _grantIdentity;
    // The document the grant is bound to, as its GUID string (never the doc).
    private static string? _grantDocumentGuid;
    /// <summary>
    /// A second identity for the bound document, derived from the document's path in
    /// TargetDocumentKey. GrantDocumentBinding.Check compares it together with the GUID.
    /// </summary>
    private static string? _grantDocumentKey;
    // For the UI only: the title of the bound document. Never compared.
    private static string? _grantDocumentTitle;
    // Whose Autonomous this is in plain words, for the ribbon and portal.
    private static string? _grantGranteeLabel;
    // An arm-and-wait grant is claimed by the first relay request that carries a pairing.
    private static bool _awaitsFirstRelayClaim;
    // A relay-only wait claims nothing on write.
    private static bool _relayOnlyWait;

    // The request currently being served.
    private static long _callerConnId;
    /// <summary>
    /// Bound by BeginRequest for the request currently in flight. CommitWrite uses these only when
    /// no relay caller or identity is passed explicitly.
    /// </summary>
    private static string? _callerRelayLabel;
    private static string? _callerRelayIdentity;

    /// <summary>
    /// Per-thread, so the flag set by AutoAppliedScope is visible only on the thread running
    /// applyFn, which is where ApplyingAutoApplied reads it.
    /// </summary>
    [ThreadStatic]
    private static bool _applyingAutoApplied;

    /// <summary>
    /// Armed-connection sentinel meaning the grant is not tied to any connection. It is passed to
    /// GrantMiss.Classify, and DescribeGrantee reports it as any connection.
    /// </summary>
    internal const long UnboundGrant = -1L;

    /// <summary>
    /// Fires after every mode transition, with the NEW mode. The ribbon subscribes
    /// here to relabel its Agent Mode button the instant the mode changes.
    /// </summary>
    public static event Action<WriteMode>? ModeChanged;

    /// <summary>
    /// Every read of the mode also evaluates expiry, so any caller of Current can be the one that
    /// triggers the Autonomous-to-Confirm transition and its ModeChanged event.
    /// </summary>
    public static WriteMode Current() => CurrentAt(Environment.TickCount64);

    /// <summary>
    /// Length of the current grant's window in milliseconds, as set by the last SetMode.
    /// </summary>
    internal static long GrantTtlMilliseconds => _grantTtlMs;

    /// <summary>
    /// Tests take nowTicks explicitly; Current passes the live tick count.
    /// </summary>
    internal static WriteMode CurrentAt(long nowTicks)
    {
        // The entitlement decision is made before Lock is taken, so AutonomyEntitlement.Decide
        // never runs while Lock is held.
        AutonomyEntitlementPolicy.Decision unentitled = AutonomyEntitlement.Decide(null);
        WriteMode effective;
        bool expired = false;
        bool notEntitled = false;
        lock (Lock)
        {
            // Loss of entitlement is checked before expiry. This branch leaves the deadline and
            // identity as they are, because they are only inspected while the mode is Autonomous.
            if (_mode == WriteMode.Autonomous && !unentitled.Available)
            {
                _mode = WriteMode.Confirm;
                _armedConnId = 0L;
                notEntitled = true;
            }
            else if (_mode == WriteMode.Autonomous && nowTicks > _grantDeadlineTicks)
            {
                _mode = WriteMode.Confirm;
                _armedConnId = 0L;
                _grantDeadlineUtc = null;
                _grantIdentity = null;
                expired = true;
            }
            effective = _mode;
        }
        // The envelope reset, the trace and the event all run after the lock is released, so
        // ModeChanged handlers never run while Lock is held.
        if (notEntitled)
        {
            AutonomousEnvelope.Reset();
            Trace.TraceInformation($"[Dralelor.WriteGate] autonomous not entitled -> Confirm ({unentitled.Reason})");
            NotifyModeChanged(WriteMode.Confirm);
        }
        else if (expired)
        {
            AutonomousEnvelope.Reset();
            // _grantTtlMs still holds the expired grant's window at this point, so a 60-minute
            // grant logs "60min".
            Trace.TraceInformation($"[Dralelor.WriteGate] autonomous grant expired after {_grantTtlMs / 60000}min -> Confirm");
            NotifyModeChanged(WriteMode.Confirm);
        }
        return effective;
    }

    /// <summary>
    /// Arm Autonomous from a pairing this person made themselves, at the ribbon.
    /// Idempotent: an existing grant is left alone, never re-minted. NEVER
    /// persisted. Returns whether a grant now exists for this client.
    /// </summary>
    internal static bool ArmFromPairing(long connId, string label,
        ClientPairing.PairedClient? pairing = null)
    {
        // Only positive connection ids can arm a grant; 0 (no connection) and the -1 unbound
        // sentinel are rejected.
        if (connId <= 0) return false;
        lock (Lock)
        {
            // With agentCaller true, both Off and ReadOnly count as locked, so a pairing never
            // lifts a lockdown.
            if (WritesLocked(_mode, agentCaller: true))
            {
                Trace.TraceInformation($"[Dralelor.WriteGate] {label} is paired, but this session is {WireName(_mode)} — " +
                                       "not arming. A lockdown outranks a pairing.");
                return false;
            }
        }

        bool attach = false;
        bool deadlineMiss = false;
        GrantMiss.Reason miss = GrantMiss.Reason.None;
        lock (Lock)
        {
            // Against a live grant, the pairing attaches only when it has a key hash, the grant is
            // not a relay-only wait, and the grant is unclaimed or already claimed by this same
            // hash. Attaching changes neither the deadline nor the binding.
            if (_mode == WriteMode.Autonomous && _grantDeadlineTicks > 0 &&
                Environment.TickCount64 <= _grantDeadlineTicks)
            {
                string? hash = pairing?.KeyHash;
                if (hash != null && !_relayOnlyWait &&
                    (_grantIdentity == null || _grantIdentity == hash))
                    attach = true;
                else
                {
                    // The miss is classified only for the log line below; the caller just receives
                    // false.
                    deadlineMiss = true;
                    GrantMiss.State state = new(_armedConnId, _grantIdentity, _relayOnlyWait);
                    miss = GrantMiss.Classify(connId, hash, in state, UnboundGrant);
                }
            }
        }
        if (attach)
        {
            Trace.TraceInformation($"[Dralelor.WriteGate] {label} attached to the existing Autonomous grant " +
                                   "(deadline unchanged; the grant is claimed by writing, not by connecting).");
            return true;
        }
        if (deadlineMiss)
        {
            Trace.TraceInformation($"[Dralelor.WriteGate] {label} did not attach to the live Autonomous grant " +
                                   $"({GrantMiss.Code(miss) ?? "unknown"}). Writes will ask (Confirm). " +
                                   "Two paired clients do not share one grant (§5.3).");
            return false;
        }

        // There is no live grant to attach to, so a new grant is minted only if the pairing itself
        // allows one right now.
        DateTime now = DateTime.UtcNow;
        if (pairing is not null && pairing.CanCreateGrant(now))
        {
            // The chosen duration is clamped like any other TTL, then cut to the whole minutes
            // left before the pairing expires.
            int granted = ClampTtlMinutes(pairing.GrantTtlMinutes!.Value);
            int inside = (int)Math.Floor((pairing.ExpiresAtUtc!.Value - now).TotalMinutes);
            // Example: a pairing chosen for 120 minutes that expires in 45.7 minutes gives inside
            // = 45 and arms 45 minutes. A pairing 20 seconds from expiry gives inside = 0, which
            // Max raises to 1.
            int armedMinutes = Math.Max(1, Math.Min(granted, inside));
            // The grant is armed with this connection id but no identity, so it stays unclaimed
            // until this client's first write binds it through TryClaimOnWrite.
            SetMode(WriteMode.Autonomous, connId, armedMinutes);
            Trace.TraceInformation($"[Dralelor.WriteGate] Autonomous created for {label} from a pairing this user " +
                                   $"made at the ribbon: {armedMinutes} min " +
                                   $"(chosen {granted}, horizon leaves {inside}). No new click; the earlier one " +
                                   "is being honoured, including how long they said it should last.");
            return true;
        }

        Trace.TraceInformation($"[Dralelor.WriteGate] {label} is paired, but that pairing records no duration and " +
                               "there is no live grant to attach to. Writes will ask (Confirm). Re-pair once " +
                               "from the Dralelor ribbon, choosing how long, and this client can arm itself again.");
        return false;
    }

    internal static void SetMode(WriteMode mode, long armedConnId = 0, int? ttlMinutes = null,
                                 string? documentGuid = null, string? documentTitle = null,
                                 string? granteeLabel = null, string? grantIdentity = null,
                                 bool awaitFirstRelayClaim = false,
                                 bool relayOnlyWait = false,
                                 string? documentKey = null)
    {
        bool autonomous = mode == WriteMode.Autonomous;
        lock (Lock)
        {
            // Only an unclaimed Autonomous grant can wait for a relay claim; passing an identity
            // clears both wait flags.
            bool unclaimed = autonomous && grantIdentity == null;
            // relayOnlyWait takes effect only together with awaitFirstRelayClaim; set on its own,
            // it is ignored.
            _relayOnlyWait = unclaimed && awaitFirstRelayClaim && relayOnlyWait;
            _awaitsFirstRelayClaim = unclaimed && awaitFirstRelayClaim;
            // Any mode other than Autonomous clears the document binding and the display fields,
            // so closing a previously bound document cannot end a later Confirm.
            _grantDocumentGuid = autonomous ? documentGuid : null;
            _grantDocumentKey = autonomous ? documentKey : null;
            _grantDocumentTitle = autonomous ? documentTitle : null;
            _grantGranteeLabel = autonomous ? granteeLabel : null;
            _mode = mode;
            _armedConnId = autonomous ? armedConnId : 0;
            // Stamped for every mode, so the countdown in GrantSecondsRemaining restarts at each
            // transition.
            _grantedAtTicks = Environment.TickCount64;
            // An explicit TTL is used, clamped, only when arming Autonomous. Otherwise the
            // environment default is resolved again, which also resets _grantTtlMs for the other
            // modes.
            int minutes = autonomous && ttlMinutes.HasValue
                ? ClampTtlMinutes(ttlMinutes.Value)
                : ResolveGrantTtlMinutes();
            _grantTtlMs = minutes * 60L * 1000L;
            // Example: arming at tick 1,000,000 for 45 minutes gives _grantTtlMs = 2,700,000 and a
            // deadline of 3,700,000. The other modes store 0, which TryClaimOnWrite and
            // ArmAndWaitClaimable treat as no grant.
            _grantDeadlineTicks = autonomous ? _grantedAtTicks + _grantTtlMs : 0;
            _grantDeadlineUtc = autonomous ? DateTime.UtcNow.AddMilliseconds(_grantTtlMs) : null;
            _grantIdentity = autonomous ? grantIdentity : null;
        }
        // The envelope's counters reset on every transition, including when Autonomous is re-armed
        // over a live grant.
        AutonomousEnvelope.Reset();
        Trace.TraceInformation($"[Dralelor.WriteGate] mode -> {mode}" +
                               (autonomous
                                   ? $" (grantee: {DescribeGrantee(armedConnId, grantIdentity, granteeLabel)}, ttl {_grantTtlMs / 60000}min)"
                                   : ""));
        NotifyModeChanged(mode);
    }

    /// <summary>
    /// The document a granted Autonomous session is bound to is CLOSING:
    /// Autonomous ends and the mode returns to Confirm.
    /// </summary>
    internal static bool EndGrantIfDocumentClosing(string? closingDocumentGuid, string? closingDocumentKey = null)
    {
        // The binding is copied under the lock and compared outside it. Stop and every
        // non-Autonomous SetMode null the GUID and key, so outside Autonomous the check receives
        // no grant document.
        string? grantGuid;
        string? grantKey;
        lock (Lock)
        {
            grantGuid = _grantDocumentGuid;
            grantKey = _grantDocumentKey;
        }
        // Only an exact Match verdict ends the grant; any other verdict leaves it running.
        if (GrantDocumentBinding.Check(grantGuid, closingDocumentGuid, grantKey, closingDocumentKey)
            != GrantDocumentBinding.Verdict.Match)
            return false;
        // SetMode to Confirm clears the binding and raises ModeChanged, so the ribbon relabels at
        // once.
        SetMode(WriteMode.Confirm);
        Trace.TraceInformation("[Dralelor.WriteGate] the document this grant was armed for is closing — Autonomous ended and the mode is back to Confirm. Re-arm from the ribbon after reopening.");
        return true;
    }

    // (granted, expires in seconds, bound document title, grantee label) for the portal.
    internal static (bool granted, long secondsLeft, string? documentTitle, string? granteeLabel) GrantStatus()
    {
        // Current runs first, outside the lock, so an expired grant is demoted before the status
        // fields are read.
        bool granted = Current() == WriteMode.Autonomous;
        lock (Lock)
            return granted
                ? (true, GrantSecondsRemaining(), _grantDocumentTitle, _grantGranteeLabel)
                : (false, 0L, null, null);
    }

    public static void Stop()
    {
        lock (Lock)
        {
            // The grant's deadline and identity are left as they were; CurrentAt only inspects
            // them while the mode is Autonomous, and the next SetMode overwrites them. The
            // document binding is cleared, so closing that document cannot end an Off in Confirm.
            _mode = WriteMode.Off;
            // Clearing the armed connection here means OnConnectionClosed has nothing left to
            // detach.
            _armedConnId = 0;
            _grantDocumentGuid = null;
            _grantDocumentKey = null;
        }
        // Like SetMode, Stop empties the envelope's counters, so a later grant starts with a fresh
        // budget.
        AutonomousEnvelope.Reset();
        Trace.TraceInformation("[Dralelor.WriteGate] STOP -> Off");
        NotifyModeChanged(WriteMode.Off);
    }

    // The connection that armed the grant closed: detach it. The grant itself is
    // unchanged and still ends at its own deadline.
    internal static void OnConnectionClosed(long connId)
    {
        // Only the connection that armed the grant is detached. Requiring connId > 0 keeps 0
        // (none) and -1 (any) from ever matching.
        bool detached = false;
        lock (Lock)
        {
            if (connId > 0 && _armedConnId == connId)
            {
                // The identity and deadline are left as they are, so the grant record itself
                // survives the detach.
                _armedConnId = 0;
                detached = true;
            }
        }
        if (detached)
            Trace.TraceInformation($"[Dralelor.WriteGate] connection #{connId} detached; the grant is unchanged and " +
                                   "still ends at its own deadline. Nothing auto-applies until a client attaches.");
    }

    /// <summary>
    /// A request is in flight: record its connection and relay identity so the
    /// predicates below read the caller. Always released afterwards.
    /// </summary>
    internal static void BeginRequest(long connId, string? relayCaller = null, string? relayIdentity = null)
    {
        // These are plain statics rather than per-thread fields, so they describe only one
        // in-flight request at a time; EndRequest resets them to the no-caller state.
        _callerConnId = connId;
        _callerRelayLabel = relayCaller;
        _callerRelayIdentity = relayIdentity;
    }

    internal static void EndRequest()
    {
        _callerConnId = 0;
        _callerRelayLabel = null;
        _callerRelayIdentity = null;
    }

    /// <summary>
    /// Combines the bound connection and relay identity with an optional explicit identity that
    /// overrides the bound one.
    /// </summary>
    private static string? CallerClaimant(string? explicitRelayIdentity = null) =>
        ResolveClaimant(_callerConnId, explicitRelayIdentity, _callerRelayIdentity, IdentityOf);

    /// <summary>
    /// A pipe connection's claimant is the hash of the key it presented. A relay request (connId 0
    /// or less) uses the explicit identity, or else the bound one. Example: connId 0 with explicit
    /// null and bound "relay:abc" yields "relay:abc".
    /// </summary>
    internal static string? ResolveClaimant(long connId, string? explicitRelayIdentity,
        string? boundRelayIdentity, Func<long, string?> identityOf)
        => connId > 0 ? identityOf(connId) : (explicitRelayIdentity ?? boundRelayIdentity);

    private static bool CallerHoldsGrant(string? claimant)
    {
        // The claim is attempted first, so a first write on an unclaimed grant is then judged as
        // held by GrantHeldBy in the same call.
        if (TryClaimOnWrite(_callerConnId, claimant))
            Trace.TraceInformation("[Dralelor.WriteGate] the grant was unclaimed and this client's first WRITE claimed it. " +
                                   "Connecting never does; only writing does (Decision A).");
        return GrantHeldBy(_callerConnId, claimant);
    }

    /// <summary>
    /// Looks the connection up in a fresh snapshot of open pipe connections and hashes the key it
    /// presented. Callers with connId 0 or less have no pipe identity and get null.
    /// </summary>
    private static string? IdentityOf(long connId)
    {
        if (connId <= 0) return null;
        return ClientPairing.HashKey(PipeConnections.Snapshot().Find(c => c.ConnId == connId)?.PresentedKey);
    }

    /// <summary>
    /// This overload derives the claimant from the connection's own key; relay callers must use the
    /// two-argument form.
    /// </summary>
    internal static bool GrantHeldBy(long connId) => GrantHeldBy(connId, IdentityOf(connId));

    internal static bool GrantHeldBy(long connId, string? claimant) =>
        GrantMissFor(connId, claimant) == GrantMiss.Reason.None;

    /// <summary>
    /// The three grant fields are snapshotted under the lock and classified outside it. Reason.None
    /// means the caller holds the grant.
    /// </summary>
    internal static GrantMiss.Reason GrantMissFor(long connId, string? claimant)
    {
        GrantMiss.State state;
        lock (Lock)
            state = new GrantMiss.State(_armedConnId, _grantIdentity, _relayOnlyWait);
        return GrantMiss.Classify(connId, claimant, in state, UnboundGrant);
    }

    /// <summary>
    /// True only when the write was auto-applied and a developer override was what decided it.
    /// </summary>
    internal static bool DevGrantedThisWrite(bool autoApplied, bool devOverrideDecisive) =>
        autoApplied && devOverrideDecisive;

    // An auto-applied write has no person at the screen to answer Revit's failure dialogs.
    internal static bool SuppressFailureDialogs(bool autoApplied) => autoApplied;

    /// <summary>
    /// Set only inside an AutoAppliedScope on the current thread; elsewhere it keeps its default of
    /// false.
    /// </summary>
    internal static bool ApplyingAutoApplied => _applyingAutoApplied;

    /// <summary>
    /// An arm-and-wait grant is claimed by the first relay request that carries a
    /// pairing identity — never by a caller label alone.
    /// </summary>
    internal static bool ClaimArmAndWaitGrantForRelay(string? pairingId, string? callerLabel)
    {
        // A caller label alone never claims; a non-empty pairing id is required.
        if (string.IsNullOrEmpty(pairingId)) return false;
        // The "relay:" prefix marks the stored identity as coming from a relay pairing, and it is
        // the form that later comparisons against _grantIdentity must use.
        string identity = "relay:" + pairingId;
        string display = new RelayCallersSeen.Caller(pairingId, callerLabel, DateTime.UtcNow).Display;
        DateTime? deadline;
        lock (Lock)
        {
            // Every claim condition is re-checked and the identity is set inside the same lock, so
            // two concurrent relay requests cannot both claim the grant.
            if (!ArmAndWaitClaimable(_awaitsFirstRelayClaim, _mode, _grantDeadlineTicks,
                    Environment.TickCount64, _grantIdentity))
                return false;
            // The claim binds the identity and display label but not the clock. Both wait flags
            // are cleared, so later writes follow the ordinary rules for a claimed grant.
            _grantIdentity = identity;
            _grantGranteeLabel = display;
            _awaitsFirstRelayClaim = false;
            _relayOnlyWait = false;
            deadline = _grantDeadlineUtc;
        }
        Trace.TraceInformation($"[Dralelor.WriteGate] arm-and-wait grant CLAIMED by relay caller {display} " +
                               $"[{identity}], on the first request that carries a pairing (FER-120). Exclusive from now; any other caller " +
                               $"confirms. Deadline unchanged ({deadline?.ToString("u") ?? "unknown"}).");
        // The event is raised with Autonomous unchanged, so subscribers refresh the grantee label
        // shown for the grant.
        NotifyModeChanged(WriteMode.Autonomous);
        return true;
    }

    internal static bool AwaitsFirstRelayClaim
    {
        get { lock (Lock) return _awaitsFirstRelayClaim; }
    }

    /// <summary>
    /// Pure form of the claim test, shared with ClaimArmAndWaitGrantForRelay. It requires a live
    /// Autonomous deadline, a pending relay claim and no identity yet.
    /// </summary>
    internal static bool ArmAndWaitClaimable(bool awaitsFirstRelayClaim, WriteMode mode, long deadlineTicks,
        long nowTicks, string? grantIdentity) =>
        awaitsFirstRelayClaim && mode == WriteMode.Autonomous && deadlineTicks > 0 &&
        nowTicks <= deadlineTicks && grantIdentity == null;

    /// <summary>
    /// Convenience overload that claims using the connection's own key hash.
    /// </summary>
    private static bool TryClaimOnWrite(long connId) =>
        TryClaimOnWrite(connId, IdentityOf(connId));

    /// <summary>
    /// Claim an unclaimed Autonomous grant's BINDING (not its clock) for this
    /// caller the first time it lands a write on it. Only a caller with a
    /// pairing identity may claim; a relay-only wait claims nothing.
    /// </summary>
    internal static bool TryClaimOnWrite(long connId, string? claimant)
    {
        // A caller without a pairing identity never claims.
        if (claimant is null) return false;
        // Relay callers, with connId 0 or less, cannot claim here; they claim through
        // ClaimArmAndWaitGrantForRelay instead.
        if (connId <= 0) return false;
        lock (Lock)
        {
            // Each test below reads grant state under the same lock that performs the claim, so
            // the check and the write cannot interleave with another claim.
            if (_mode != WriteMode.Autonomous) return false;
            if (_grantDeadlineTicks <= 0 ||
                Environment.TickCount64 > _grantDeadlineTicks) return false;
            if (_grantIdentity is not null) return false;
            if (_relayOnlyWait) return false;
            // The connection that lands the first write also becomes the armed connection,
            // replacing whichever connection armed the grant.
            _grantIdentity = claimant;
            if (connId > 0) _armedConnId = connId;
            return true;
        }
    }

    /// <summary>
    /// Checked in this order: the unbound sentinel, then a specific connection, then an identity.
    /// Only an unclaimed grant with no connection reports that writes will confirm.
    /// </summary>
    private static string DescribeGrantee(long armedConnId, string? grantIdentity, string? granteeLabel)
    {
        if (armedConnId == UnboundGrant) return "machine environment (any connection)";
        if (armedConnId > 0) return $"#{armedConnId}";
        if (grantIdentity is null) return "none — writes will confirm";
        // Prefer the words to the bare hash.
        return string.IsNullOrWhiteSpace(granteeLabel) ? grantIdentity : $"{granteeLabel} [{grantIdentity}]";
    }

    /// <summary>
    /// Floored to whole seconds and never negative. Example: a 60-minute grant with 90,500 ms
    /// elapsed gives (3,600,000 - 90,500) / 1000 = 3509.
    /// </summary>
    private static long GrantSecondsRemaining()
    {
        lock (Lock) return Math.Max(0L, (_grantTtlMs - (Environment.TickCount64 - _grantedAtTicks)) / 1000);
    }

    // Subscribers are UI mirrors of a mode that already changed, so a throwing one
    // must never fail the transition itself.
    private static void NotifyModeChanged(WriteMode mode)
    {
        // One throwing handler stops the handlers after it for this event, but the mode change has
        // already been stored.
        try { ModeChanged?.Invoke(mode); }
        catch (Exception ex) { Trace.TraceWarning($"[Dralelor.WriteGate] ModeChanged handler threw (ignored): {ex.Message}"); }
    }

    /// <summary>
    /// Boot mode from DRALELOR_WRITE_MODE: confirm by default; autonomous is never
    /// honoured from the environment; an unknown value fails closed to read_only.
    /// </summary>
    public static void InitFromEnvironment()
    {
        // Trimmed and lowercased, so "Read-Only" and " RO " both match the read-only aliases.
        string? raw = Environment.GetEnvironmentVariable("DRALELOR_WRITE_MODE")?.Trim().ToLowerInvariant();
        // Unset maps to Confirm, and "autonomous" is deliberately mapped to Confirm rather than
        // armed. Anything unrecognized falls to ReadOnly.
        WriteMode mode = string.IsNullOrEmpty(raw) ? WriteMode.Confirm
            : raw == "off" ? WriteMode.Off
            : raw is "read_only" or "readonly" or "read-only" or "ro" ? WriteMode.ReadOnly
            : raw is "confirm" or "default" ? WriteMode.Confirm
            : raw is "autonomous" or "auto" ? WriteMode.Confirm   // never via env: arm from the ribbon
            : WriteMode.ReadOnly;                                    // unknown → fail closed
        // The autonomous aliases get their own warning, so they are not also reported as
        // unrecognized by the next branch.
        if (raw is "autonomous" or "auto")
            Trace.TraceWarning("[Dralelor.WriteGate] DRALELOR_WRITE_MODE=autonomous is ignored in a release build — autonomous is armed from the Dralelor ribbon only.");
        else if (!string.IsNullOrEmpty(raw) && raw != "off" && raw is not "confirm" and not "default"
                 && raw is not "read_only" and not "readonly" and not "read-only" and not "ro")
            Trace.TraceWarning($"[Dralelor.WriteGate] Unrecognized DRALELOR_WRITE_MODE='{raw}' — failing closed to " +
                               "read_only. Use 'off', 'read_only', 'confirm', or 'autonomous'.");
        // The mapping above never yields Autonomous, so armedConnId is 0 here and SetMode clears
        // any grant state.
        SetMode(mode, armedConnId: mode == WriteMode.Autonomous ? UnboundGrant : 0);
        Trace.TraceInformation($"[Dralelor.WriteGate] boot mode = {mode} (env DRALELOR_WRITE_MODE='{raw}')");
    }

    /// <summary>Machine-scope opt-in for Autonomous.</summary>
    private static bool AutonomousEnvOptIn()
    {
        // Only "1", "true" or "yes", in any case and ignoring surrounding whitespace, counts as
        // opting in; any other value or an unset variable is false.
        string? raw = Environment.GetEnvironmentVariable("DRALELOR_ALLOW_AUTONOMOUS")?.Trim().ToLowerInvariant();
        return raw is "1" or "true" or "yes";
    }

    /// <summary>
    /// Whether the confirm modal is forced for this write: an inexact preview,
    /// or a relayed write whose caller does not hold the grant.
    /// </summary>
    internal static bool ForceConfirmEffective(bool forceConfirm, bool relayed, bool holdsGrant)
        => forceConfirm || (relayed && !holdsGrant);

    // The undo name an apply function adopted, if any, wins over the given one.
    internal static string RecordedUndoName(Dictionary<string, object?> audit, string given)
    {
        // Remove takes the key out, so it never reaches the serialized result. An empty or
        // non-string value falls back to the given name.
        if (!audit.Remove(UndoNameKey, out object? adopted)) return given;
        return adopted is string name && name.Length > 0 ? name : given;
    }

    // What a failed grant actually says, so the portal and the tool result tell one story.
    internal static string GrantFallbackLine(string? reason, string? code, string? grantModelTitle) =>
        code == "grant_model_mismatch" && !string.IsNullOrWhiteSpace(grantModelTitle)
            ? $"Autonomous is armed for “{grantModelTitle}”, not this model, so this write asks you."
            : $"Autonomous is armed, but this write asks you: {reason}.";

    /// <summary>
    /// Read-only locks writes for everyone; Off locks them for agent callers.
    /// </summary>
    internal static bool WritesLocked(WriteMode mode, bool agentCaller = true) =>
        mode == WriteMode.ReadOnly || (mode == WriteMode.Off && agentCaller);

    /// <summary>The wire name for a mode.</summary>
    internal static string WireName(WriteMode mode) => mode switch
    {
        WriteMode.Off => "off",
        WriteMode.ReadOnly => "read_only",
        WriteMode.Confirm => "confirm",
        WriteMode.Autonomous => "autonomous",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "WriteMode has no wire name"),
    };

    // Carries its reason over the wire; the agent tool surfaces it as-is so
    // the model tells the user WHY.
    private static string LockedReason(WriteMode mode) => mode switch
    {
        WriteMode.Off => "Agent access is Off in Revit. The user turned it off from the Axolotl BIM ribbon, " +
                         "and only they can turn it back on. Nothing was read or changed.",
        _ => "Writes are disabled in read-only mode. Switch Agent Mode in the Revit ribbon (Axolotl BIM tab) to enable them — " +
             "no tool call can change the mode.",
    };

    /// <summary>
    /// Fold the confirm verdicts into the fallback reason the modal banner,
    /// the portal, and the next Autonomous result all show. Pure.
    /// </summary>
    internal static (string? Reason, string? ReasonCode) GrantFallback(bool forceConfirm, bool forceConfirmEffective,
        string? relay, string? carveOut, bool holdsGrant, bool stateUnreadable = false) =>
        forceConfirmEffective
            ? ((forceConfirm ? "inexact preview — confirming to be safe" : $"relayed write from {relay} — no pairing identity holds the grant, so it confirms"),
               forceConfirm ? null : GrantNotHeldCode)
            : stateUnreadable
                ? ("a divide row's layer could not be read before the write, so it may replace an existing division and delete its pieces; confirming to be safe", DivisionStateUnreadableCode)
            : carveOut is not null
                ? ($"datum carve-out: targets {carveOut} — a datum edit relocates everything positioned by it, so it is confirmed in every mode regardless of the envelope", DatumCarveOutCode)
            : !holdsGrant ? ("autonomous was granted to a different MCP client — this connection confirms each write", GrantNotHeldCode)
            : (null, null);

    // The stable reason id for the log line, picked by what actually forced the dialog.
    internal static string ModalReasonId(bool forceConfirm, bool forceConfirmEffective,
        string? carveOut, bool holdsGrant, bool bindingFellBack,
        bool stateUnreadable = false) =>
        forceConfirmEffective ? (forceConfirm ? WhyInexactPreview : "relayed_not_held")
        : stateUnreadable ? DivisionStateUnreadableCode
        : carveOut is not null ? DatumCarveOutCode
        : !holdsGrant ? GrantNotHeldCode
        : !bindingFellBack ? "envelope"
        : "document_binding";

    /// <summary>
    /// Produces a line such as "reason=grant_not_held op='Rename rooms' kind=... affected=4". The
    /// datums part is appended only when a carve-out string is given.
    /// </summary>
    internal static string ModalReasonLine(string reasonId, string modalTitle, WriteKind kind,
        int affectedCount, string? carveOut) =>
        "[Dralelor.WriteGate] autonomous write sent to the confirm modal: reason=" + reasonId + " " +
        $"op='{modalTitle}' kind={kind} affected={affectedCount}" +
        (carveOut is null ? "" : $" datums='{carveOut}'");

    /// <summary>
    /// The ONLY write authority. Decides whether the write is refused, confirmed
    /// by a person, or auto-applied under the Autonomous grant, then applies it
    /// (in its own transaction when manageTransaction is true) and records the audit.
    /// </summary>
    public static string CommitWrite(
        Document doc,
        string requestId,
        string modalTitle,
        string summary,
        string undoName,
        int affectedCount,
        WriteKind kind,
        Func<Dictionary<string, object?>> applyFn,
        bool forceConfirm = false,
        string? forceConfirmWhy = null,
        string? targetDocLabel = null,
        IReadOnlyCollection<ElementId>? touchedIds = null,
        bool manageTransaction = true,
        string? relayCaller = null,
        string? relayIdentity = null,
        bool agentCaller = true,
        int deleteCount = 0, IReadOnlyList<DivideRowClass.RowClass>? rowClasses = null,
        string? action = null,
        bool engineApply = false)
    {
        // Read once here and used for every decision up to the modal. It is read again after the
        // modal, before applying.
        WriteMode mode = Current();
        // A profile is started only when none is already active; an existing outer profile is
        // picked up later through Profile.Current.
        Profile? profile = Profile.Current == null ? Profile.StartIfEnabled() : null;
        long entryTimestamp = BatchTiming.Now();
        long modalTicks = 0;

        // The origin check comes before the lockdown check, so a refused origin returns its own
        // serialized shape even in ReadOnly or Off.
        OriginRule.Decision? origin = doc is not null ? SharedParameterHelper.OriginFor(doc) : null;
        if (origin.HasValue && origin.Value.Refused)
        {
            Trace.TraceWarning($"[Dralelor.WriteGate] write {requestId} refused: {origin.Value.RefusalMessage}");
            return JsonSerializer.Serialize(FamilyDoorPlan.OriginRefused(requestId, origin.Value), JsonOpts);
        }

        // An explicit action wins over the one recorded for the API thread. Only actions that
        // place elements read the active design option; all others are treated as working in the
        // main model.
        bool placesOption = ActiveDesignOptionPolicy.Places(action ?? PendingConfirmation.ActionOnApiThread);
        ActiveDesignOptionPolicy.OptionRead optionRead = placesOption && doc is not null
            ? ActiveDesignOptionReader.Read(doc)
            : ActiveDesignOptionPolicy.OptionRead.MainModel;
        ActiveDesignOptionPolicy.ActiveOption? activeOption = optionRead.Option;
        // Decide is given whether an option is active, whether it is primary, the mode, and
        // whether the action places elements.
        ActiveDesignOptionPolicy.Verdict optionVerdict = ActiveDesignOptionPolicy.Decide(
            activeOption.HasValue, activeOption.HasValue && activeOption.Value.IsPrimary, mode, placesOption);
        if (optionVerdict == ActiveDesignOptionPolicy.Verdict.Refuse)
        {
            Trace.TraceWarning($"[Dralelor.WriteGate] write {requestId} refused: active design option " +
                               $"id={activeOption!.Value.Id} primary={activeOption.Value.IsPrimary} op='{modalTitle}'");
            return JsonSerializer.Serialize(ActiveDesignOptionPolicy.Refused(requestId, activeOption.Value), JsonOpts);
        }
        (ActiveDesignOptionWire? optionWire, string? optionNote) = ActiveDesignOptionPolicy.Note(optionVerdict, optionRead);

        // The explicit relay label wins over the one bound by BeginRequest, and a non-null value
        // is what marks the write as relayed.
        string? relay = relayCaller ?? _callerRelayLabel;
        string? claimant = CallerClaimant(relayIdentity);
        // Evaluated only in Autonomous. As a side effect, this call may claim an unclaimed grant
        // for the caller.
        bool holdsGrant = mode == WriteMode.Autonomous && CallerHoldsGrant(claimant);
        string? grantGuid;
        string? grantKey;
        // The binding is snapshotted under the lock; Check then compares it outside the lock with
        // the target's GUID and path key.
        lock (Lock)
        {
            grantGuid = _grantDocumentGuid;
            grantKey = _grantDocumentKey;
        }
        GrantDocumentBinding.Verdict binding = GrantDocumentBinding.Check(
            grantGuid, TargetDocumentGuid(doc), grantKey, TargetDocumentKey(doc));
        bool forceConfirmEffective = ForceConfirmEffective(forceConfirm, relay != null, holdsGrant);
        // The caller's label is appended only to the audit and modal text, not to the summary
        // returned to the agent.
        string auditSummary = relay == null ? summary : $"{summary}  [caller: {relay}]";

        // A lockdown returns a plain write result rather than an error_response, after the origin
        // and option checks but before any modal or transaction.
        if (WritesLocked(mode, agentCaller))
        {
            return WriteResult(requestId, new Dictionary<string, object?>
            {
                ["refused"] = true,
                ["mode"] = WireName(mode),
                ["changed"] = 0,
                ["summary"] = summary,
                ["reason"] = LockedReason(mode),
            });
        }

        // Describe returns null when no datums are touched. When the datum lift applies, the
        // carve-out is dropped so the write can auto-apply, but the datum warning is still
        // prepended to any modal.
        string? datumTargets = WriteCarveOuts.Describe(doc, touchedIds);
        bool datumLifted = DatumAutonomy.Lifted(mode, DatumAutonomy.Enabled, datumTargets);
        string? carveOut = datumLifted ? null : datumTargets;
        bool autoApplied = false;
        string? fallbackReason = null;
        string? fallbackCode = null;
        bool bindingFellBack = false;
        // Stays not_required unless a modal is shown and approved.
        string confirmOutcome = ConfirmOutcomes.NotRequired;

        if (mode == WriteMode.Autonomous)
        {
            // A held grant with an inexact preview or an unreadable division state is refused
            // outright. When the grant is not held, NeedsPersonWhy returns null and the same
            // condition goes to the modal through GrantFallback instead.
            string? why = NeedsPersonWhy(mode, holdsGrant, forceConfirm, forceConfirmWhy,
                DivideRowClass.AnyUnreadable(rowClasses));
            if (why != null)
            {
                Trace.TraceWarning($"[Dralelor.WriteGate] autonomous write {requestId} refused: " +
                                   $"reason=autonomous_needs_person why={why} op='{modalTitle}' " +
                                   $"kind={kind} affected={affectedCount}");
                return JsonSerializer.Serialize(NeedsPersonRefused(requestId, why), JsonOpts);
            }

            (fallbackReason, fallbackCode) = GrantFallback(forceConfirm, forceConfirmEffective, relay, carveOut,
                holdsGrant, DivideRowClass.AnyUnreadable(rowClasses));
            // Only a write with no confirm reason can auto-apply, and only then if the document
            // binding permits it and the envelope allows it.
            if (fallbackReason == null)
            {
                // A binding that does not match sends the write to the modal, with the binding's
                // own reason and code.
                if (!GrantDocumentBinding.PermitsAutoApply(binding))
                {
                    fallbackReason = GrantDocumentBinding.FallbackReason(binding);
                    fallbackCode = GrantDocumentBinding.FallbackReasonCode(binding);
                    bindingFellBack = true;
                }
                else
                {
                    // The envelope decides from the write's kind, size, delete count and engine
                    // flag, together with the current tick.
                    EnvelopeDecision decision = AutonomousEnvelope.TryAutoApply(kind, affectedCount,
                        Environment.TickCount64, deleteCount, engineApply);
                    autoApplied = decision.AutoApply;
                    // An envelope "no" refuses the write outright instead of falling back to the
                    // modal.
                    if (!autoApplied)
                    {
                        Trace.TraceWarning($"[Dralelor.WriteGate] autonomous write {requestId} refused: " +
                                           $"reason=limit_reached limit={decision.Limit} op='{modalTitle}' kind={kind} " +
                                           $"affected={affectedCount} deletes={deleteCount} engine={engineApply}");
                        return JsonSerializer.Serialize(LimitRefused(requestId, decision), JsonOpts);
                    }
                }
            }
        }

        // Logs why an Autonomous write is going to the modal. ModalReasonId uses the same
        // precedence as GrantFallback, with the binding case last.
        if (mode == WriteMode.Autonomous && !autoApplied && fallbackReason != null)
            Trace.TraceWarning(ModalReasonLine(
                ModalReasonId(forceConfirm, forceConfirmEffective, carveOut, holdsGrant, bindingFellBack,
                    DivideRowClass.AnyUnreadable(rowClasses)),
                modalTitle, kind, affectedCount, datumTargets));

        if (!autoApplied)
        {
            // The summary is sanitized so agent-supplied text cannot add line breaks or overflow
            // the modal. Each block below is prepended, so from the top the order ends up as datum
            // warning, off-screen document, design-option note, grant line, summary.
            string message = SanitizeForDisplay(auditSummary);
            // The grant line is skipped for a datum carve-out, because the datum warning block
            // already explains why the write confirms.
            if (mode == WriteMode.Autonomous && fallbackReason != null && carveOut == null)
            {
                string? grantTitle;
                lock (Lock) grantTitle = _grantDocumentTitle;
                message = GrantFallbackLine(fallbackReason, fallbackCode,
                    grantTitle == null ? null : SanitizeForDisplay(grantTitle)) + "\n\n" + message;
            }
            if (optionNote != null)
                message = SanitizeForDisplay(optionNote) + "\n\n" + message;
            if (targetDocLabel != null)
                message = "⚠ This change targets a document that is NOT on screen:\n    " + targetDocLabel + "\n\n" + message;
            if (datumTargets != null)
                message = "⚠ This edits DATUM elements (" + datumTargets + ").\n" +
                          "    Datums position other geometry: moving or editing one relocates the columns,\n" +
                          "    walls and dimensions built on it — far beyond the element count below.\n\n" + message;

            // Time spent in the modal is measured separately and subtracted from write.gate, so
            // the profile keeps the person's wait apart from the gate's own cost.
            long modalStart = BatchTiming.Now();
            ConfirmAnnouncement.BeforeModal(ConfirmModalTimeout);
            ConfirmResult result = ShowConfirmModal(modalTitle, message);
            modalTicks = BatchTiming.Now() - modalStart;
            // A decline or a timeout returns confirmed=false, with the grant's fallback reason
            // passed through WithGrantReason, which maps codes to fixed text.
            if (result != ConfirmResult.Approved)
            {
                bool expired = result == ConfirmResult.Expired;
                return WriteResult(requestId, WithGrantReason(ActiveDesignOptionPolicy.WithActiveDesignOption(
                    new Dictionary<string, object?>
                    {
                        ["confirmed"] = false,
                        ["confirmOutcome"] = expired ? ConfirmOutcomes.Expired : ConfirmOutcomes.Declined,
                        ["confirmTimeoutSeconds"] = (int)ConfirmModalTimeout.TotalSeconds,
                        ["changed"] = 0,
                        ["summary"] = NotAppliedSummary(summary, expired),
                    }, optionWire), fallbackReason, fallbackCode));
            }
            confirmOutcome = ConfirmOutcomes.Approved;
        }

        // The mode may have changed while the modal was open.
        WriteMode modeAtApply = Current();
        // The modal can stay open for up to five minutes, during which someone may switch to Off
        // or ReadOnly. Only such a lockdown stops the write here; a drop from Autonomous to
        // Confirm after the decision does not.
        if (WritesLocked(modeAtApply, agentCaller))
        {
            return WriteResult(requestId, new Dictionary<string, object?>
            {
                ["refused"] = true,
                ["mode"] = WireName(modeAtApply),
                ["changed"] = 0,
                ["summary"] = summary,
                ["reason"] = "Writes were disabled before applying — nothing changed.",
            });
        }

        // Remains null when it cannot be told whether anything committed; it is filled from the
        // commit counter or from NoOpWrites.
        bool? committed = null;
        profile?.AddTicks("write.gate", BatchTiming.Now() - entryTimestamp - modalTicks);
        if (modalTicks > 0) profile?.AddTicks("write.modal", modalTicks);

        Dictionary<string, object?> audit;
        // Binds this call's new profile, or the one already current, for the nested Profile.Mark
        // and Since calls.
        using (Profile.Bind(profile ?? Profile.Current))
        {
            using (AgentWriteScope.Enter())
            {
                long snapshotStart = Profile.Mark();
                // The snapshot is taken before the transaction starts, and it is refreshed after a
                // successful commit below.
                if (doc is not null) AgentHashRefresh.CaptureSnapshot(doc);
                Profile.Since("write.snapshot", snapshotStart);

                if (manageTransaction)
                {
                    if (doc is null)
                        throw new InvalidOperationException("CommitWrite requires a document when it manages the transaction.");
                    using RevitTransaction transaction = new(doc, undoName);
                    BatchFailureHandler? failureHandler = null;
                    // Only auto-applied writes install the preprocessor. With nobody present to
                    // answer, failures go to BatchFailureHandler and are cleared after rollback
                    // rather than raised as Revit dialogs.
                    if (SuppressFailureDialogs(autoApplied))
                    {
                        failureHandler = new BatchFailureHandler(null, false);
                        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(failureHandler);
                        options.SetClearAfterRollback(true);
                        transaction.SetFailureHandlingOptions(options);
                    }
                    // The commit counter is captured before Start, so a commit that really changed
                    // the model can be told from one that did not.
                    long commitsBefore = ModelChange.Commits;
                    transaction.Start();
                    long applyStart = Profile.Mark();
                    // The origin stays pinned only for the duration of applyFn.
                    using (SharedParameterHelper.PinOrigin(doc, origin))
                        audit = applyFn();
                    Profile.Since("write.apply", applyStart);
                    long preprocessTicks = Profile.TicksOf("failures.preprocess");
                    long commitStart = Profile.Mark();
                    // Any status other than Committed returns a rolled-back result carrying the
                    // errors the handler captured. Without a handler, that error list is null.
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        if (commitStart != 0)
                            Profile.Commit("write", commitStart, BatchTiming.Now(), preprocessTicks);
                        EmitWriteProfile(profile, requestId, action, "rolled_back", autoApplied, entryTimestamp);
                        return WriteResult(requestId, RolledBackAudit(summary, failureHandler?.CapturedErrors));
                    }
                    if (commitStart != 0)
                        Profile.Commit("write", commitStart, BatchTiming.Now(), preprocessTicks);
                    ModelChange.ReportCommitReturned(undoName, commitsBefore);
                    // True only if the counter advanced during this transaction.
                    committed = ModelChange.Commits > commitsBefore;
                    long refreshStart = Profile.Mark();
                    // The hash refresh is skipped if writes became locked while the transaction
                    // ran.
                    if (!WritesLocked(Current(), agentCaller))
                        AgentHashRefresh.RefreshAfterCommit(doc);
                    Profile.Since("write.refresh", refreshStart);
                    // Warnings are captured only when this call installed its own failure handler,
                    // that is, for auto-applied writes.
                    if (failureHandler != null)
                        audit["revitWarnings"] = failureHandler.CapturedWarnings.ToList();
                }
                else
                {
                    long applyStart = Profile.Mark();
                    // The caller manages the transaction here. AutoAppliedScope tells code on this
                    // thread whether the write was auto-applied, and it restores the previous flag
                    // afterwards.
                    using (new AutoAppliedScope(autoApplied))
                    using (SharedParameterHelper.PinOrigin(doc, origin))
                        audit = applyFn();
                    Profile.Since("write.apply", applyStart);
                    committed = NoOpWrites.TakeWindowCommitted(audit);
                }
            }

            // These keys are set after applyFn, so they overwrite any same-named keys the apply
            // function wrote.
            audit["confirmed"] = true;
            audit["confirmOutcome"] = confirmOutcome;
            audit["confirmTimeoutSeconds"] = (int)ConfirmModalTimeout.TotalSeconds;
            // Any non-Autonomous write reports "confirm", including a non-agent write made while
            // the mode is Off.
            audit["mode"] = mode == WriteMode.Autonomous ? "autonomous" : "confirm";
            audit["autoApplied"] = autoApplied;
            if (!autoApplied && fallbackReason != null) audit["confirmReason"] = fallbackReason;
            if (!autoApplied && fallbackCode != null) audit["confirmReasonCode"] = fallbackCode;
            audit["summary"] = summary;
            ActiveDesignOptionPolicy.WithActiveDesignOption(audit, optionWire);
            // The adopted undo name is resolved before RecordUndo and the audit log, so both use
            // it.
            undoName = RecordedUndoName(audit, undoName);
            NoOpWrites.RecordUndo(audit, undoName, committed);

            // Only a non-empty List<long> is accepted. Ids whose elements no longer exist, such as
            // those deleted by this write, are dropped before the set is saved.
            if (doc is not null && audit.TryGetValue("changedIds", out object? changedIdsValue) &&
                changedIdsValue is List<long> { Count: > 0 } changedIds)
            {
                // A failure here is logged and swallowed, because the write itself has already
                // been applied.
                try
                {
                    List<long> live = changedIds.FindAll(id => doc.GetElement(new ElementId(id)) != null);
                    if (live.Count > 0)
                    {
                        (string setName, int setCount) = ElementSetStore.Save(doc, live, "last-changed", true);
                        audit["changedSet"] = setName;
                        audit["changedCount"] = setCount;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("[Dralelor.WriteGate] changed-set materialize failed: " + ex.Message);
                }
            }
            // Removed on every path, so the raw id list never reaches the serialized result.
            audit.Remove("changedIds");

            Trace.TraceInformation($"[Dralelor.WriteGate] applied '{undoName}' (mode={mode}, autoApplied={autoApplied})");

            // Distinguishes a person-approved write made during Autonomous from one the grant
            // applied.
            string auditMode = mode == WriteMode.Autonomous
                ? (autoApplied ? "autonomous" : "autonomous_confirmed")
                : "confirm";
            string auditDetail = targetDocLabel == null ? auditSummary : $"{auditSummary}  [target: {targetDocLabel}]";
            if (DatumAutonomy.AppliedUnderLift(datumLifted, autoApplied))
                auditDetail += DatumAutonomy.AuditNote(datumTargets);
            // ExtractChanged prefers the apply function's own "changed" count, then
            // "deletedCount", and otherwise falls back to affectedCount.
            AuditLog.AuditEntry? auditEntry = AuditLog.Record(requestId, undoName, auditMode, auditDetail,
                ExtractChanged(audit, affectedCount));
            // When the audit log returns an entry, its sequence number and hash chain are copied
            // into the result.
            if (auditEntry is not null)
            {
                audit["auditSeq"] = auditEntry.Seq;
                audit["auditPrevHash"] = auditEntry.PrevHash;
                audit["auditHash"] = auditEntry.Hash;
            }
            audit["affectedCount"] = affectedCount;
            audit["kind"] = kind.ToString();
            // The delete count and row classes are recorded only when rowClasses was passed; the
            // rows are added only when AuditRows returns any.
            if (rowClasses != null)
            {
                audit["deleteCount"] = deleteCount;
                var rows = DivideRowClass.AuditRows(rowClasses);
                if (rows is { Count: > 0 }) audit["rowClasses"] = rows;
            }
            // Records the effective flag, so a relayed write without the grant shows true even
            // when the caller did not ask for confirmation.
            audit["forceConfirm"] = forceConfirmEffective;
            audit["relayCaller"] = relay;
            // Auto-applied writes were decided by the grant; every other write that reaches this
            // point was approved at the modal, or its mode needed no modal.
            audit["decidedBy"] = autoApplied ? "grant" : "modal";
            if (DatumAutonomy.AppliedUnderLift(datumLifted, autoApplied))
            {
                audit["datumAutonomous"] = true;
                audit["datumTargets"] = datumTargets;
            }
            // Reports "committed" only when this method ran the transaction; otherwise it reports
            // "applied".
            EmitWriteProfile(profile, requestId, action, manageTransaction ? "committed" : "applied",
                autoApplied, entryTimestamp);
            return WriteResult(requestId, audit);
        }
    }

    private static void EmitWriteProfile(Profile? profile, string requestId, string? action, string outcome,
        bool autoApplied, long entryTimestamp)
    {
        // Nothing is emitted when CommitWrite did not start its own profile.
        if (profile == null) return;
        profile.AddTicks("write.total", BatchTiming.Now() - entryTimestamp);
        // The explicit action wins over the one recorded for the API thread, matching the choice
        // made for the design-option policy.
        PluginLogger.LogEvent("write_profile",
            profile.WriteFields(requestId, action ?? PendingConfirmation.ActionOnApiThread, outcome, autoApplied),
            null, false, true, false);
    }

    /// <summary>
    /// The mode as a client sees it: whether writes are enabled, whether
    /// Autonomous is available, the budgets, and — while Autonomous — whether
    /// this caller holds the grant and for how long.
    /// </summary>
    public static Dictionary<string, object?> ModeSnapshot(long connId = 0, string? relayIdentity = null)
    {
        // In Off, only the mode is returned, so a client learns nothing else while agent access is
        // off.
        WriteMode mode = Current();
        if (mode == WriteMode.Off)
            return new Dictionary<string, object?> { ["mode"] = WireName(WriteMode.Off) };

        // The entitlement is reported in every other mode, even when Autonomous is not currently
        // armed.
        AutonomyEntitlementPolicy.Decision entitlement = AutonomyEntitlement.Decide(null);
        var snapshot = new Dictionary<string, object?>
        {
            ["mode"] = WireName(mode),
            ["writesEnabled"] = !WritesLocked(mode),
            ["autonomousAvailable"] = entitlement.Available,
            ["autonomousAvailableReason"] = entitlement.Reason,
        };
        // Marked stale only when Autonomous is otherwise available.
        if (entitlement.Available && entitlement.Stale)
            snapshot["autonomousEntitlementStale"] = true;
        string? accountType = AutonomyEntitlement.AccountType;
        if (accountType != null)
            snapshot["accountType"] = accountType;
        var provenance = AutonomyEntitlement.Provenance();
        if (provenance != null)
            snapshot["entitlement"] = provenance;
        var budgets = AutonomousBudgets.Current;
        snapshot["budgets"] = AutonomousBudgets.Wire(budgets);
        snapshot["datumAutonomous"] = DatumAutonomy.Enabled;

        if (mode == WriteMode.Autonomous)
        {
            // The claimant is resolved without the request-bound relay identity, so for relay
            // callers only the argument counts. Unlike CommitWrite, this never claims the grant.
            GrantMiss.Reason miss = GrantMissFor(connId, ResolveClaimant(connId, relayIdentity, null, IdentityOf));
            bool held = miss == GrantMiss.Reason.None;
            snapshot["autoApplies"] = held;
            // Whether deletes and moves still always confirm depends on holding the grant as well
            // as on the budgets.
            snapshot["deleteAlwaysConfirms"] = AutonomousBudgets.DeleteAlwaysConfirms(held, budgets);
            snapshot["moveAlwaysConfirms"] = AutonomousBudgets.MoveAlwaysConfirms(held, budgets);
            snapshot["envelope"] = AutonomousEnvelope.Snapshot(budgets);
            snapshot["grantHeld"] = held;
            snapshot["grantExpiresInSeconds"] = GrantSecondsRemaining();
            // Formatted in the invariant culture as UTC with a literal Z; it is null once the
            // grant has expired or was never armed.
            lock (Lock)
                snapshot["grantDeadlineUtc"] = _grantDeadlineUtc?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture);
            if (!held)
            {
                string? code = GrantMiss.Code(miss);
                if (code != null)
                    snapshot["grantHeldReason"] = code;
                string? granteeLabel;
                lock (Lock) granteeLabel = _grantGranteeLabel;
                // The note is told whether the caller had no pipe connection, along with the
                // current grantee's label.
                snapshot["grantNote"] = GrantMiss.Note(miss, connId <= 0, granteeLabel);
            }
        }
        else
        {
            snapshot["autoApplies"] = false;
            snapshot["deleteAlwaysConfirms"] = AutonomousBudgets.DeleteAlwaysConfirms(false, budgets);
            snapshot["moveAlwaysConfirms"] = AutonomousBudgets.MoveAlwaysConfirms(false, budgets);
        }

        // Present only while a confirm modal is open, between PendingConfirmation.Begin and End in
        // ShowConfirmModal.
        var pending = PendingConfirmation.Current;
        if (pending is not null)
            snapshot["pendingConfirmation"] = pending.ToWire();
        return snapshot;
    }

    /// <summary>
    /// Text for the modal: control characters and whitespace runs collapse to
    /// single spaces, the result is trimmed and capped at 300 characters.
    /// </summary>
    internal static string SanitizeForDisplay(this string? summary)
    {
        // Null and empty both give "". Example: " a\r\n\tb " becomes "a b".
        if (string.IsNullOrEmpty(summary)) return "";
        var sb = new StringBuilder(summary.Length);
        bool inSpace = false;
        foreach (char ch in summary)
        {
            if (char.IsControl(ch) || char.IsWhiteSpace(ch))
            {
                if (!inSpace)
                {
                    sb.Append(' ');
                    inSpace = true;
                }
            }
            else
            {
                sb.Append(ch);
                inSpace = false;
            }
        }
        string text = sb.ToString().Trim();
        // A text longer than 300 characters keeps its first 300 and gains an ellipsis, giving 301
        // characters in all.
        return text.Length > 300 ? text.Substring(0, 300) + "…" : text;
    }

    /// <summary>
    /// This write's target document, as its identity. The grant is bound to a
    /// GUID string, never a retained doc.
    /// </summary>
    private static string? TargetDocumentGuid(Document? doc)
    {
        if (doc is null) return null;
        // Any exception from reading the GUID yields null, the same as passing no document.
        try { return doc.CreationGUID.ToString(); }
        catch (Exception ex)
        {
            Trace.TraceWarning("[Dralelor.WriteGate] target document's CreationGUID unreadable " +
                               $"({ex.GetType().Name}); treating as no document, which confirms.");
            return null;
        }
    }

    /// <summary>
    /// The document key for the target — null when unreadable, which confirms
    /// for a keyed grant.
    /// </summary>
    private static string? TargetDocumentKey(Document? doc)
    {
        if (doc is null) return null;

        try
        {
            // Any exception from reading the path yields null, the same as an absent key.
            return DocumentKey.For(doc.PathName);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[Dralelor.WriteGate] target document's PathName unreadable ({ex.GetType().Name}); " +
                "treating as no key, which confirms for a keyed grant.");
            return null;
        }
    }

    /// <summary>
    /// The native confirm modal, parented to the host. Approved only for an
    /// explicit "yes" click; a timeout is Expired, anything else Declined.
    /// </summary>
    private static ConfirmResult ShowConfirmModal(string title, string message)
    {
        // There is a single approving option. The decline label is passed separately, so choosing
        // "yes" is the only way to get Approved.
        var options = new List<AgentModeOption>
        {
            new AgentModeOption
            {
                Id = "yes",
                Title = "Apply this change",
                Subtitle = "Runs once, now",
                SuppressAutomationName = true,
            },
        };
        // Begin runs before the prompt and End runs in finally, so ModeSnapshot stops reporting a
        // pending confirmation even if the dialog throws.
        PendingConfirmation.Begin(ConfirmAnnouncement.BoundRequestId, DateTimeOffset.UtcNow, ConfirmModalTimeout);
        string? choice;
        AgentModeDialog.PromptEnding ending;
        try
        {
            (choice, ending) = AgentModeDialog.PromptWithEnding(MainWindowHandle, title, message, options,
                "Don't apply", ConfirmModalTimeout, AgentModeDialog.DialogPurpose.ConfirmWrite);
        }
        finally
        {
            PendingConfirmation.End();
        }
        // Any choice other than "yes", including none, falls through to Expired or Declined.
        if (choice == "yes") return ConfirmResult.Approved;
        // Only the dialog's timeout counts as Expired; every other ending is a decline.
        return ending == AgentModeDialog.PromptEnding.TimedOut ? ConfirmResult.Expired : ConfirmResult.Declined;
    }

    /// <summary>
    /// Example for a timeout: "NOT APPLIED — not confirmed within 300s. Nothing changed. Requested:
    /// ...".
    /// </summary>
    internal static string NotAppliedSummary(string summary, bool expired) =>
        expired
            ? $"NOT APPLIED — not confirmed within {ConfirmModalTimeout.TotalSeconds:F0}s. " +
              $"Nothing changed. Requested: {summary}"
            : "NOT APPLIED — declined. Nothing changed. Requested: " + summary;

    /// <summary>
    /// Accepts only boxed int values; a long or other numeric type falls through to the next key.
    /// </summary>
    private static int ExtractChanged(Dictionary<string, object?> audit, int fallback)
    {
        if (audit.TryGetValue("changed", out object? changed) && changed is int changedCount) return changedCount;
        if (audit.TryGetValue("deletedCount", out object? deleted) && deleted is int deletedCount) return deletedCount;
        return fallback;
    }

    /// <summary>
    /// Private counterpart of the modal's endings; CommitWrite maps it to ConfirmOutcomes strings.
    /// </summary>
    private enum ConfirmResult { Approved, Declined, Expired }

    /// <summary>
    /// String values written to the audit's confirmOutcome field.
    /// </summary>
    internal static class ConfirmOutcomes
    {
        internal const string Approved = "approved";
        internal const string DevAutonomy = "dev_autonomy";
        internal const string Declined = "declined";
        internal const string Expired = "expired";
        internal const string NotRequired = "not_required";
    }

    /// <summary>
    /// Compact, single-line JSON for every result this class serializes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>The Revit main window, used as the confirm modal's owner.</summary>
    internal static nint MainWindowHandle { get; set; } = IntPtr.Zero;

    /// <summary>
    /// 5 minutes: a write's confirmation stays live for a human who steps away
    /// and comes back.
    /// </summary>
    internal static readonly TimeSpan ConfirmModalTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Locked, declined, rolled-back and applied writes all share this envelope. Origin,
    /// design-option, needs-person and limit refusals are serialized separately as their own
    /// shapes.
    /// </summary>
    internal static string WriteResult(string requestId, Dictionary<string, object?> writeResult) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = "bench_result",
            ["requestId"] = requestId,
            [WriteResultKey] = writeResult,
        }, JsonOpts);

    /// <summary>
    /// A write Revit ROLLED BACK at commit is a failed write: the failure
    /// envelope names the errors Revit reported, if any.
    /// </summary>
    internal static Dictionary<string, object?> RolledBackAudit(string summary, IReadOnlyList<string>? revitErrors)
    {
        // A rolled-back write reports confirmed=false and changed 0, even when the modal approved
        // it.
        var audit = new Dictionary<string, object?>
        {
            ["confirmed"] = false,
            ["rolledBack"] = true,
            ["changed"] = 0,
            ["summary"] = summary,
        };
        // The joined error text appears only when the handler captured at least one error.
        if (revitErrors is { Count: > 0 })
        {
            audit["reason"] = $"ROLLED BACK — Revit reported {revitErrors.Count} error(s) at commit " +
                              $"and undid the write: {string.Join(" | ", revitErrors)}. " +
                              "Nothing was applied.";
            audit["revitErrors"] = revitErrors.ToList();
        }
        else
        {
            audit["reason"] = "Revit rolled the transaction back at commit time (failure handling) — nothing was applied.";
        }
        return audit;
    }

    /// <summary>
    /// Fold a failed grant's reason into a public audit body. The code is
    /// attached only when it is well-formed.
    /// </summary>
    internal static Dictionary<string, object?> WithGrantReason(Dictionary<string, object?> body, string? reason,
                                                                string? reasonCode)
    {
        // A reason whose code has no entry in ConfirmReasonText is dropped entirely. A null code
        // passes the reason text through unchanged.
        string? text = ConfirmReasonText(reason, reasonCode);
        if (text is null) return body;
        body["confirmReason"] = text;
        // Example: grant_not_held passes the check and is attached. A code with uppercase letters
        // or over 64 characters leaves only the text.
        if (IsWellFormedReasonCode(reasonCode)) body["confirmReasonCode"] = reasonCode;
        return body;
    }

    /// <summary>
    /// The plain-language projection of a reason code. No code passes the
    /// reason through unchanged; a code it does not name yields null. Pure.
    /// </summary>
    internal static string? ConfirmReasonText(string? reason, string? reasonCode)
    {
        // Known codes map to fixed sentences, so the caller-supplied reason is discarded for them.
        return reasonCode switch
        {
            null => reason,
            GrantNotHeldCode => "no pairing identity holds the Autonomous grant, so each write on this connection is confirmed by a person",
            "grant_model_mismatch" => "the Autonomous grant is bound to a different model than this write targets",
            "grant_no_document" => "this write targets no document, and the Autonomous grant is bound to a specific model",
            DatumCarveOutCode => "a datum edit relocates everything positioned by it, so it is confirmed by a person in every mode, whatever the Autonomous envelope allows",
            _ => null,
        };
    }

    /// <summary>
    /// A code is well-formed when it is 1–64 characters of lowercase letters,
    /// digits and underscores. Pure.
    /// </summary>
    internal static bool IsWellFormedReasonCode(string? code) =>
        code is { Length: >= 1 and <= 64 } &&
        code.All(c => c == '_' || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'));

    /// <summary>
    /// Why THIS Autonomous write needs a person rather than the grant: an
    /// inexact preview or an unreadable division state. Null otherwise. Pure.
    /// </summary>
    internal static string? NeedsPersonWhy(WriteMode mode, bool holdsGrant, bool forceConfirm,
        string? forceConfirmWhy,
        bool stateUnreadable)
    {
        // Returns null when the mode is not Autonomous or the grant is not held, so CommitWrite
        // sends those writes to the modal instead of refusing them.
        if (mode != WriteMode.Autonomous || !holdsGrant) return null;
        // forceConfirm takes precedence over an unreadable division state. A missing why-text
        // defaults to the inexact-preview code.
        return forceConfirm
            ? (forceConfirmWhy ?? WhyInexactPreview)
            : stateUnreadable ? DivisionStateUnreadableCode : null;
    }

    /// <summary>
    /// Always says why a person is needed, and the way out of it.
    /// </summary>
    internal static string NeedsPersonMessage(string why) => why switch
    {
        WhyInexactPreview => "Autonomous did not apply this delete: its preview could not count exactly what it removes, so it needs a person. Nothing was changed. Switch to Confirm and run it again to approve it in Revit.",
        WhyUnsavedChanges => "Autonomous did not close this document: closing it would discard unsaved changes, so it needs a person. Nothing was changed. Save it first, or switch to Confirm and run it again to approve discarding them.",
        DivisionStateUnreadableCode => "Autonomous did not apply this write: a divide row's layer could not be read, so it may replace an existing division and delete its pieces. Nothing was changed. Switch to Confirm and run it again to approve it in Revit.",
        _ => "Autonomous did not apply this write: it needs a person. Nothing was changed. Switch to Confirm and run it again to approve it in Revit.",
    };

    /// <summary>
    /// Refused before any modal or transaction, so confirmOutcome is not_required and modelChanged
    /// is false.
    /// </summary>
    internal static Dictionary<string, object?> NeedsPersonRefused(string requestId, string why) => new()
    {
        ["type"] = "error_response",
        ["requestId"] = requestId,
        ["message"] = NeedsPersonMessage(why),
        ["code"] = "autonomous_needs_person",
        ["why"] = why,
        ["confirmOutcome"] = "not_required",
        ["modelChanged"] = false,
    };

    /// <summary>The envelope limit's refusal: nothing moved, and the text names
    /// the limit that ended it.</summary>
    internal static Dictionary<string, object?> LimitRefused(string requestId, EnvelopeDecision decision) => new()
    {
        ["type"] = "error_response",
        ["requestId"] = requestId,
        ["message"] = decision.Reason,
        ["code"] = "autonomous_limit_reached",
        ["budgetLimit"] = decision.Limit,
        ["confirmOutcome"] = "not_required",
        ["modelChanged"] = false,
    };

    /// <summary>
    /// True only for a relayed write with a non-empty plan id and a footprint that has no rule
    /// violations.
    /// </summary>
    internal static bool IsEngineApply(bool relayed, PlanFootprint? footprint) =>
        relayed && footprint is { PlanId.Length: > 0 } &&
        PlanFootprintRules.Violations(footprint).Count == 0;

    /// <summary>Marks, for the current thread, whether the write being applied was auto-applied.</summary>
    internal sealed class AutoAppliedScope : IDisposable
    {
        /// <summary>
        /// The flag is saved so Dispose restores the outer value instead of clearing it, which lets
        /// nested scopes unwind correctly.
        /// </summary>
        private readonly bool _previous;

        internal AutoAppliedScope(bool autoApplied)
        {
            _previous = _applyingAutoApplied;
            // Because the flag is per-thread, setting it affects only code running on this thread
            // until Dispose.
            _applyingAutoApplied = autoApplied;
        }

        /// <summary>
        /// Nothing is restored if Dispose is never called, so callers wrap the scope in using, as
        /// CommitWrite does.
        /// </summary>
        public void Dispose() => _applyingAutoApplied = _previous;
    }
}
