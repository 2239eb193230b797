using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The provenance layer.
///
/// Classifies whether an IFC-origin element is still agent-managed or has been
/// hijacked by a human editing its container. This DECIDES nothing downstream —
/// Policy's AMBIGUOUS arms consume the answer to choose fail-closed. It is
/// machinery only, no fourth config value.
///
/// AUTHORITY SPLIT: usable COPY-SPECIFIC authority is the AGENT PROPERTY,
/// falling back to the type mark. This stamp is the Level-3 "Heal" record —
/// durable metadata only, never a delete/parking protection. Its job is exactly
/// the task's Consequences: the silently-edited element must land somewhere
/// recognizable, and only durable VERIFIED provenance can be that record.
///
/// UNREADABLE IS THE HAZARD, NOT AN EDGE. Copy-Monitoring is documented —
/// Autodesk's own word — as subject to FREEZING AND CRASHES; plugins are known
/// to trip it and get unloaded. A stamp that cannot be read must therefore
/// classify FAIL-CLOSED, and is reported Unreadable, never as "no stamp": these
/// are different facts and Policy routes them differently. None, V1-unreadable
/// and Unreadable each land INVESTIGATE.
///
/// The hash sample is TRUSTED ONLY WHILE THE MONITOR IS ALIVE. An unloaded or
/// frozen monitor means a blind window that can cover ANY amount of later
/// editing, so a hash captured while it could not observe Modified is itself
/// unverified and provides no edit proof. Policy
/// owns that roll-up: the hash this rule compares against is parked the moment
/// a plugin-identity record changes, and an unreadable VERSION discards the
/// sample exactly like an unattributed version change does.
///
/// THE HASH COMPARISON IS A SUPPORTING LAYER, NOT THE AUTHORITY.
///
/// A byte match is confirmation the element is unchanged, and never attestation
/// that it is NOT hand-edited: restoring an earlier, exporter-identical content
/// reproduces the SAME normalized hash and classifies agent-origin.
/// Because a person can operate a record editor while any
/// sidecar process stays frozen and invisible, THE ABSENCE OF EVIDENCE IS NOT
/// EVIDENCE OF ABSENCE, and no rule in this project concludes AGENT from the
/// lack of an observation. Removing the comparison would strand its sound
/// position — editing from inside Revit clears host-model bits without
/// re-exporting, so a later reimport carries no record-of-change — and its
/// claim (corroboration that a provenance mark has not changed) raises no
/// incompatibility. What the verdict WOULD wrongly claim is "this IFC is
/// unchanged", and that claim is still produced ONLY by the
/// matched-digest byte proof, which nothing here feeds. Distrust is the one
/// unilateral direction: NoStamp, V1Stamp (no hash to match), HashDiffers, or a
/// newly changed plugin-identity record over a known baseline. These remain
/// INVESTIGATE with no byte comparison present at all.
/// </summary>
internal static class AgentProvenance
{
    /// <summary>
    /// Existing stamps are found by this GUID, so changing it would make every stamp already in a
    /// model read as NoStamp.
    /// </summary>
    internal static readonly System.Guid SchemaGuid = new("2F8ECAFC-B39E-4AAD-9363-3C721E793EB9");
    internal const string SchemaName = "DralelorAgentProvenance";
    private const string VendorId = "com.ixvatia";

    private const string FieldCreatedUtc = "createdUtc";
    private const string FieldKind = "kind";
    private const string FieldOrigin = "origin";
    /// <summary>The element's container-level UniqueId at stamp time. This is
    /// what makes element-level uniqueness detectable; type marks cannot.</summary>
    private const string FieldSourceUniqueId = "sourceUniqueId";
    private const string FieldLastAgentWriteUtc = "lastAgentWriteUtc";
    private const string FieldLastAgentHash = "lastAgentHash";
    /// <summary>Non-empty once a person has edited the element. Sticky: this is
    /// what makes a false positive recordable rather than just retried.</summary>
    private const string FieldUserEditedUtc = "userEditedUtc";

    internal enum Verdict
    {
        /// <summary>Still agent-managed.</summary>
        Agent,
        /// <summary>A person has edited it. Takes precedence over every other
        /// signal, including a stale agent hash.</summary>
        User
    }

    /// <summary>
    /// Why a VERDICT is what it is. The verdict is binary because both arms of
    /// Policy must see it, but the reason is carried so findings can say WHICH
    /// authority was missing or disagreed rather than a bare USER/AGENT.
    /// </summary>
    internal enum Why
    {
        /// <summary>
        /// The only reason paired with an Agent verdict, logged as "agent"; every User result
        /// carries one of the other values.
        /// </summary>
        None,
        /// <summary>No stamp at all. Genuine absence.</summary>
        NoStamp,
        /// <summary>A 0.1.0 stamp with no element identity. Plausibly a genuine
        /// <c>dralelor copy</c>, which stamps V1.</summary>
        V1Stamp,
        /// <summary>Identity stamped for a different element: an Autodesk
        /// element copy carried the record over instead of minting a new one.</summary>
        Copy,
        /// <summary>userEditedUtc non-empty.</summary>
        UserEdited,
        /// <summary>No baseline to compare against — a pre-hash stamp.</summary>
        HashUnknown,
        /// <summary>Stored hash differs from the current state.</summary>
        HashDiffers,
        /// <summary>
        /// Code also maps any value it does not list to "unreadable", so a new member without its
        /// own arm logs as unreadable.
        /// </summary>
        Unreadable
    }

    /// <summary>Why-code per contract, for deterministic log
    /// comparison.</summary>
    internal static string Code(Why why) => why switch
    {
        Why.None => "agent",
        Why.NoStamp => "no_stamp",
        Why.V1Stamp => "v1_stamp",
        Why.Copy => "copy",
        Why.UserEdited => "user_edited",
        Why.HashUnknown => "hash_unknown",
        Why.HashDiffers => "hash_differs",
        _ => "unreadable"
    };

    /// <param name="Verdict">Whether the element is still agent-managed.</param>
    /// <param name="Why">Why <paramref name="Verdict"/> is what it is.</param>
    internal readonly record struct Result(Verdict Verdict, Why Why)
    {
        internal static readonly Result Agent = new(Verdict.Agent, Why.None);
        internal bool IsAgent => Verdict == Verdict.Agent;
        internal static Result User(Why why) => new(Verdict.User, why);
    }

    /// <summary>
    /// Classify an element from ALREADY-READ stamp fields and a hash the caller
    /// computed exactly once. This overload takes no <see cref="Element"/>
    /// and never hashes — it is the seam the golden matrix drives with owned
    /// stamp values, and it is the fail-closed contract in one place.
    /// </summary>
    internal static Result Classify(StampRead read, string elementUniqueId, string currentHash)
    {
        // Must stay ahead of the HasV1 and Stamp checks: an unreadable read has no stamp either
        // and would otherwise be reported as NoStamp.
        if (!read.Readable)
        {
            // Checked FIRST and unconditionally: it is not an input.
            return Result.User(Why.Unreadable);
        }
        if (read.Stamp is not { } s)
        {
            // Readable with no current stamp; HasV1 separates an older stamp from nothing at all.
            return Result.User(read.HasV1 ? Why.V1Stamp : Why.NoStamp);
        }
        // Ordinal, case-sensitive match. A copied element keeps the source element's UniqueId in
        // its stamp, so it lands here.
        if (string.IsNullOrEmpty(s.SourceUniqueId) || string.IsNullOrEmpty(elementUniqueId)
            || !string.Equals(s.SourceUniqueId, elementUniqueId, System.StringComparison.Ordinal))
        {
            // A MISSING UniqueId on either side is "cannot verify", not absence.
            return Result.User(Why.Copy);
        }
        // Checked before any hash test so a sticky user mark wins even when the stored hash still
        // matches.
        if (!string.IsNullOrEmpty(s.UserEditedUtc))
        {
            return Result.User(Why.UserEdited);
        }
        // Stamp stores "" when no hash was supplied, so such elements always land here rather than
        // in a hash comparison.
        if (string.IsNullOrEmpty(s.LastAgentHash))
        {
            return Result.User(Why.HashUnknown);
        }
        // A hash we could not compute is unknown, not mismatched.
        if (string.IsNullOrEmpty(currentHash))
        {
            // An empty current hash reports Unreadable instead of HashDiffers, because nothing was
            // actually compared.
            return Result.User(Why.Unreadable);
        }
        // The only path to Agent: readable, current-schema stamp, matching identity, no user mark,
        // and both hashes non-empty and ordinally equal.
        return string.Equals(s.LastAgentHash, currentHash, System.StringComparison.Ordinal)
            ? Result.Agent
            : Result.User(Why.HashDiffers);
    }

    /// <summary>
    /// Created lazily, and only by Stamp; readers use Lookup alone and treat a missing schema as no
    /// stamp. The field list must match the Field constants exactly.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        Schema existing = Schema.Lookup(SchemaGuid);
        if (existing is not null)
        {
            return existing;
        }

        SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetVendorId(VendorId);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(FieldCreatedUtc, typeof(string));
        builder.AddSimpleField(FieldKind, typeof(string));
        builder.AddSimpleField(FieldOrigin, typeof(string));
        builder.AddSimpleField(FieldSourceUniqueId, typeof(string));
        builder.AddSimpleField(FieldLastAgentWriteUtc, typeof(string));
        builder.AddSimpleField(FieldLastAgentHash, typeof(string));
        builder.AddSimpleField(FieldUserEditedUtc, typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Stamp an element as agent-managed. Callers already run inside a
    /// Transaction (ProductionBuildPipeline groups writes in one for undo).
    ///
    /// <paramref name="stateHash"/> is the hash of the content that was
    /// CREATED, captured at creation — which is when it is known to be exactly
    /// the agent-authored state, not
    /// observed later off the live element. When it is supplied,
    /// lastAgentWriteUtc carries the capturing timestamp. When it is absent the
    /// element falls to HashUnknown = INVESTIGATE, which the audit decides.
    /// </summary>
    internal static void Stamp(Element element, string kind, string origin, string stateHash = null)
    {
        Schema schema = GetOrCreateSchema();
        // A fresh entity replaces any existing one wholesale, so re-stamping resets userEditedUtc
        // to "" and rebinds sourceUniqueId to this element.
        Entity entity = new Entity(schema);
        entity.Set(FieldCreatedUtc, System.DateTime.UtcNow.ToString("O"));
        entity.Set(FieldKind, kind ?? "");
        entity.Set(FieldOrigin, origin ?? "");
        // Captured now so a later copy, which gets a new UniqueId, no longer matches in Classify.
        entity.Set(FieldSourceUniqueId, element.UniqueId ?? "");
        // Left empty without a hash so the timestamp is only ever set together with a baseline.
        entity.Set(FieldLastAgentWriteUtc,
            string.IsNullOrEmpty(stateHash) ? "" : System.DateTime.UtcNow.ToString("O"));
        entity.Set(FieldLastAgentHash, stateHash ?? "");
        entity.Set(FieldUserEditedUtc, "");
        element.SetEntity(entity);
    }

    /// <summary>
    /// Classify reads only the first three fields; Kind and CreatedUtc are carried for callers.
    /// </summary>
    internal readonly record struct StampState(
        string SourceUniqueId, string UserEditedUtc, string LastAgentHash,
        string Kind = null, string CreatedUtc = null);

    /// <summary>
    /// The outcome of reading the stamp off an element — kept distinct from the
    /// verdict so callers can act on ownership, not just on origin.
    /// </summary>
    /// <param name="Readable">Whether the stamp could be read at all.</param>
    /// <param name="HasV1">A 0.1.0 stamp is present.</param>
    /// <param name="Stamp">Null when <paramref name="Readable"/> is false.</param>
    internal readonly record struct StampRead(bool Readable, bool HasV1, StampState? Stamp)
    {
        /// <summary>Reading threw: this Revit build or state cannot surface it.</summary>
        internal static readonly StampRead Unreadable = new(false, false, null);
        /// <summary>
        /// Readable but no stamp of either kind; Classify turns it into NoStamp.
        /// </summary>
        internal static readonly StampRead None = new(true, false, null);
    }

    internal static StampRead ReadStamps(Element element)
    {
        try
        {
            // Read inside the try, so a failure in the older-stamp check also yields Unreadable.
            bool hasV1 = AgentArtifact.HasStamp(element);
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema is null)
            {
                return new StampRead(true, hasV1, null);
            }
            Entity entity = element.GetEntity(schema);
            // A missing or invalid entity is treated as absence, not as an unreadable stamp.
            if (entity is null || !entity.IsValid())
            {
                return new StampRead(true, hasV1, null);
            }
            return new StampRead(true, hasV1, new StampState(
                entity.Get<string>(FieldSourceUniqueId),
                entity.Get<string>(FieldUserEditedUtc),
                entity.Get<string>(FieldLastAgentHash),
                entity.Get<string>(FieldKind),
                entity.Get<string>(FieldCreatedUtc)));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Only these two exception types become Unreadable; any other exception propagates to
            // the caller.
            return StampRead.Unreadable;
        }
        catch (System.InvalidOperationException)
        {
            return StampRead.Unreadable;
        }
    }

    /// <summary>
    /// Whether the rule should mark this element hand-edited. Pure on
    /// purpose: the marking DECISION is testable offline even though
    /// <see cref="MarkUserEdited"/> (which writes) is not.
    ///
    /// UNREADABLE DOES NOT MARK. A stamp that could not be read is not evidence
    /// of a person — writing a provenance entity Copy-Monitoring then sees
    /// (data changed) could itself manufacture an unreadable state, which is
    /// exactly the echo the agent-write guard exists to break.
    /// </summary>
    internal static bool ShouldMarkUserEdit(bool agentWriteActive, StampRead read)
    {
        // Needs an existing, readable stamp with no user mark and no agent write in progress.
        // NoStamp and V1-only elements are never marked, since there is no entity to write into.
        return !agentWriteActive
            && read.Readable
            && read.Stamp is { } s
            && string.IsNullOrEmpty(s.UserEditedUtc);
    }

    /// <summary>
    /// Mark a stamped element hand-edited (userEditedUtc). One-way: a user edit
    /// on an agent-managed element shifts it to user ownership permanently
    /// (agent -> user never returns without a re-export).
    ///
    /// Does NOT touch lastAgentWriteUtc: that is the CREATION timestamp and is
    /// never overwritten.
    /// </summary>
    internal static bool MarkUserEdited(Element element)
    {
        // Returns true only when the mark was actually written; a missing schema or entity, an
        // existing mark, and a caught failure all return false.
        try
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema is null)
            {
                return false;
            }
            Entity entity = element.GetEntity(schema);
            if (entity is null || !entity.IsValid())
            {
                return false;
            }
            // Idempotent: recording a false positive repeatedly must never
            // rewrite the timestamp.
            if (!string.IsNullOrEmpty(entity.Get<string>(FieldUserEditedUtc)))
            {
                return false;
            }
            // Round-trip "O" format, matching the other timestamps written here.
            entity.Set(FieldUserEditedUtc, System.DateTime.UtcNow.ToString("O"));
            element.SetEntity(entity);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return false;
        }
        catch (System.InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Refresh the stored content hash. The ONLY way it is updated —
    /// never from Copy-Monitoring's DocumentChanged: reacting to a user
    /// edit by refreshing the hash would launder it into "agent owns this". The
    /// caller must own the agent-write guard; the hash is derived from
    /// attribution, never from what the probe observed.
    /// Returns false when there is nothing to refresh (no stamp, or no hash).
    /// </summary>
    internal static bool RefreshHash(Element element, string stateHash)
    {
        // Rejected before touching the entity, so a refresh can never blank a baseline and push
        // the element into HashUnknown.
        if (string.IsNullOrEmpty(stateHash))
        {
            return false;
        }
        try
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema is null)
            {
                return false;
            }
            Entity entity = element.GetEntity(schema);
            if (entity is null || !entity.IsValid())
            {
                return false;
            }
            // userEditedUtc and sourceUniqueId are left as they are, so a refresh never takes a
            // user-marked or copied element back to Agent.
            entity.Set(FieldLastAgentHash, stateHash);
            // Keeps the write timestamp paired with the hash it now describes.
            entity.Set(FieldLastAgentWriteUtc, System.DateTime.UtcNow.ToString("O"));
            element.SetEntity(entity);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return false;
        }
        catch (System.InvalidOperationException)
        {
            return false;
        }
    }

    internal static Result Read(Element element, string currentHash)
    {
        // The element's live UniqueId is compared against the one stored at stamp time.
        return Classify(ReadStamps(element), element.UniqueId, currentHash);
    }

    /// <summary>Live convenience that computes the hash exactly once.</summary>
    internal static Result ReadNow(Element element)
    {
        // An empty hash from here classifies as Unreadable rather than HashDiffers.
        return Read(element, AgentStateHash.Of(element));
    }
}
