/*
 * Read-only query helpers for a Revit document that turn category tokens, parameter predicates and
 * element id lists into dictionaries of plain values for a caller to serialise. Parameter reads go
 * through ResolveReadParam, which tries a shared-parameter GUID registry, a few built-in
 * parameters and a name lookup on the instance and then on its type. FormatParam, TypedValue and
 * ReadParamDisplayNumber then turn the parameter found into text or numbers. QueryElements,
 * CompoundQuery, CollectIds and FilterIds share that path, along with FieldResolution and
 * PredicateResolution, which track requested names that no element carried. The remaining methods
 * list rooms, sheets, views and assemblies, describe parameter schemas, and report sheet layout,
 * warnings, UI state and document facts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.LocalPipe
{
    // Agent-bench read commands: query instances by category/group/filter/sum,
    // inspect raw ids, describe a category's parameter schema, and take a document one-pager.
    internal static class BenchQueryService
    {
        /// <summary>
        /// Maps the caller-facing category token to a Revit built-in category. Lookups ignore case,
        /// so "Walls" and "walls" resolve alike. Every query entry point refuses a token missing
        /// from this table and lists the known keys.
        /// </summary>
        static readonly Dictionary<string, BuiltInCategory> Categories = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
        {
            ["walls"] = BuiltInCategory.OST_Walls,
            ["floors"] = BuiltInCategory.OST_Floors,
            ["roofs"] = BuiltInCategory.OST_Roofs,
            ["parts"] = BuiltInCategory.OST_Parts,
            ["rooms"] = BuiltInCategory.OST_Rooms,
            ["doors"] = BuiltInCategory.OST_Doors,
            ["windows"] = BuiltInCategory.OST_Windows,
            ["structural_columns"] = BuiltInCategory.OST_StructuralColumns,
            ["structural_framing"] = BuiltInCategory.OST_StructuralFraming,
            ["structural_foundation"] = BuiltInCategory.OST_StructuralFoundation,
            ["generic_models"] = BuiltInCategory.OST_GenericModel,
            ["mechanical_equipment"] = BuiltInCategory.OST_MechanicalEquipment,
            ["electrical_fixtures"] = BuiltInCategory.OST_ElectricalFixtures,
            ["pipes"] = BuiltInCategory.OST_PipeCurves,
            ["ducts"] = BuiltInCategory.OST_DuctCurves,
            ["plumbing_fixtures"] = BuiltInCategory.OST_PlumbingFixtures,
            ["sheets"] = BuiltInCategory.OST_Sheets,
            ["views"] = BuiltInCategory.OST_Views,
            ["assemblies"] = BuiltInCategory.OST_Assemblies,
            ["specialty_equipment"] = BuiltInCategory.OST_SpecialityEquipment,
            ["furniture"] = BuiltInCategory.OST_Furniture,
            ["casework"] = BuiltInCategory.OST_Casework,
            ["area_generic"] = BuiltInCategory.OST_GenericAnnotation,
        };

        /// <summary>
        /// Builds a fresh list of the keys on each access, so callers cannot change the table
        /// through it.
        /// </summary>
        public static IReadOnlyList<string> KnownCategories => Categories.Keys.ToList();

        /// <summary>
        /// Square feet in one square metre. ListRooms divides Revit's internal ft² areas by it, so
        /// 107.639 ft² becomes 10.0 m².
        /// </summary>
        const double SqFtPerSqM = 10.763910416709722;

        /// <summary>
        /// Upper bound on the memberIds list per assembly in ListAssemblies; memberIdsTruncated is
        /// set when an assembly has more members.
        /// </summary>
        internal const int MemberIdsCap = 200;

        /// <summary>
        /// Attached as numericUnits whenever numeric values are returned, because TypedValue leaves
        /// doubles in internal units rather than display units.
        /// </summary>
        internal const string NumericUnitsNote = "Revit internal: length ft, area ft^2, volume ft^3, angle radians";

        /// <summary>
        /// Returns null for an unknown token rather than throwing, unlike the query methods, which
        /// throw ArgumentException.
        /// </summary>
        public static BuiltInCategory? ResolveCategory(string category)
            => Categories.TryGetValue(category, out var bic) ? bic : null;

        // The accepted predicate operators. `eq` compares the displayed string exactly;
        // `contains` is the substring form.
        static readonly HashSet<string> PredicateOps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "eq", "ne", "contains", "empty", "notempty", "gt", "lt", "gte", "lte"
        };

        // Threshold is present for gt|lt|gte|lte measure comparisons, absent otherwise.
        internal readonly record struct QueryPredicate(string Param, string Op, string Value, Measure? Threshold = null);

        // One `{"value":…, "unit":…}` predicate threshold.
        internal readonly record struct Measure(double Value, string Unit);

        // Cached ForgeTypeId per version-independent unit id.
        static readonly Lazy<IReadOnlyDictionary<string, ForgeTypeId>> UnitsById = new Lazy<IReadOnlyDictionary<string, ForgeTypeId>>(
            () => UnitUtils.GetAllUnits()
                .GroupBy(u => ParamUnits.Versionless(u.TypeId), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal));

        // Resolves a measure token to its unit; unknown tokens are refused.
        internal static ForgeTypeId ResolveUnit(string unit)
        {
            // The token is first mapped to a version-independent unit id, then looked up in the
            // cached table of all Revit units. A failure at either step refuses with the full
            // token vocabulary.
            var id = ParamUnits.UnitIdFor(unit);
            if (id == null || !UnitsById.Value.TryGetValue(id, out var u))
            {
                throw PredicateRefusal.UnknownUnit(unit, ParamUnits.Tokens);
            }
            return u;
        }

        // The measure tokens valid for a parameter's spec, in the token vocabulary order.
        internal static List<string> ValidTokens(ForgeTypeId spec)
        {
            // Non-measurable specs such as text take no unit, so the result is an empty list
            // rather than a refusal.
            if (!UnitUtils.IsMeasurableSpec(spec))
            {
                return new List<string>();
            }
            return ParamUnits.Tokens.Where(t =>
                UnitsById.Value.TryGetValue(ParamUnits.UnitIdFor(t), out var unit) &&
                UnitUtils.IsValidUnit(spec, unit)).ToList();
        }

        // Thresholded numeric predicate: convert the measure into internal units and compare
        // (a unit that does not fit the parameter's spec refuses with UNIT_SPEC_MISMATCH).
        static bool MatchMeasure(Element el, QueryPredicate pred, string op, Measure m)
        {
            // Reads from the instance, then from the type. An element lacking the parameter or its
            // value simply does not match, and no unit check runs for it.
            var p = ResolveReadParam(el, pred.Param);
            if (p == null || !p.HasValue)
            {
                return false;
            }
            // The unit is resolved before the spec check, so an unknown token refuses even on an
            // element whose parameter is not a double.
            var unit = ResolveUnit(m.Unit);
            var spec = p.Definition?.GetDataType();
            bool gotSpec = spec != null && !spec.Empty();
            // Only a Double-storage parameter with a measurable spec that accepts the unit can be
            // compared. An integer parameter, or a length threshold against an area parameter,
            // refuses and lists the tokens the spec does take.
            if (p.StorageType != StorageType.Double || !gotSpec
                || !UnitUtils.IsMeasurableSpec(spec) || !UnitUtils.IsValidUnit(spec, unit))
            {
                throw PredicateRefusal.UnitSpecMismatch(
                    pred.Param, gotSpec ? spec.TypeId : null, m.Unit,
                    gotSpec ? ValidTokens(spec) : new List<string>());
            }
            double cand = p.AsDouble();
            // The threshold is converted into internal units and compared with the raw AsDouble
            // value, so display settings play no part. A millimetre threshold of 3000 becomes
            // about 9.8425 ft, and a wall length of 10 ft passes gt.
            double threshold = UnitUtils.ConvertToInternalUnits(m.Value, unit);
            // The default arm stands for lte; only the four numeric ops reach this method.
            return op switch
            {
                "gt" => cand > threshold,
                "lt" => cand < threshold,
                "gte" => cand >= threshold,
                _ => cand <= threshold,
            };
        }

        /// <summary>
        /// Evaluates one predicate on one element. Every op except the thresholded ones works on
        /// the displayed string from ReadParamString and ignores case. A missing parameter reads as
        /// null, so empty matches it, and eq with a null Value matches it too.
        /// </summary>
        static bool MatchPredicate(Element el, QueryPredicate pred)
        {
            // The declared op set only — an unknown op refuses; it never means "match nothing".
            var op = NormalizeOp(pred.Op);
            switch (op)
            {
                case "empty":
                    // Matches a missing or unset parameter as well as a blank string value.
                    return string.IsNullOrWhiteSpace(ReadParamString(el, pred.Param));
                case "notempty":
                    return !string.IsNullOrWhiteSpace(ReadParamString(el, pred.Param));
                case "eq":
                    // eq compares the displayed string, so a measured value must be given as Revit
                    // formats it under the document's units.
                    return string.Equals(ReadParamString(el, pred.Param), pred.Value, StringComparison.OrdinalIgnoreCase);
                case "ne":
                    return !string.Equals(ReadParamString(el, pred.Param), pred.Value, StringComparison.OrdinalIgnoreCase);
                case "contains":
                    // contains needs both strings present, so a null Value never matches, not even
                    // an empty parameter.
                    var displayed = ReadParamString(el, pred.Param);
                    return displayed != null && pred.Value != null
                        && displayed.IndexOf(pred.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                case "gt": case "lt": case "gte": case "lte":
                    if (pred.Threshold is { } m) // {value, unit} → spec-checked internal-unit comparison
                    {
                        return MatchMeasure(el, pred, op, m);
                    }
                    // Without a {value, unit} threshold, the bare Value is parsed with the invariant
                    // culture. Unparseable text is a non-match, not a refusal.
                    if (!double.TryParse(pred.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var threshold))
                    {
                        return false;
                    }
                    // Without a unit, the bare threshold is compared in the parameter's display
                    // units rather than internal units. For a length shown in millimetres, "3000"
                    // is compared against the millimetre value.
                    if (ReadParamDisplayNumber(el, pred.Param) is not { } candidate)
                    {
                        return false;
                    }
                    return op switch
                    {
                        "gt" => candidate > threshold,
                        "lt" => candidate < threshold,
                        "gte" => candidate >= threshold,
                        _ => candidate <= threshold,
                    };
                // Reached only when the op was not validated beforehand; the message is the same
                // as the one in ValidatePredicateOps.
                default:
                    throw new ArgumentException(
                        $"Unknown predicate op '{pred.Op}'. Use eq | ne | contains | empty | notempty | gt | lt | gte | lte.");
            }
        }

        // Numeric value of a parameter: integers as-is, doubles converted from internal units
        // (the raw internal value when the conversion fails).
        static double? ReadParamDisplayNumber(Element el, string name)
        {
            // Integers are returned as they are. Doubles are converted with the parameter's own
            // display unit, and when that call throws, for example on a non-measurable spec, the
            // raw internal value is used instead.
            var p = ResolveReadParam(el, name);
            if (p == null || !p.HasValue)
            {
                return null;
            }
            switch (p.StorageType)
            {
                case StorageType.Integer:
                    return p.AsInteger();
                case StorageType.Double:
                    var internalValue = p.AsDouble();
                    try { return UnitUtils.ConvertFromInternalUnits(internalValue, p.GetUnitTypeId()); }
                    catch { return internalValue; }
                default:
                    return null;
            }
        }

        // Instance bounding box vs a world-space AABB.
        static bool IntersectsBBox(Element el, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            // Uses the model bounding box (null view). Elements without one never intersect.
            var bb = el.get_BoundingBox(null);
            if (bb == null) return false;
            // Closed-interval overlap on each axis, so a box that only touches the query box
            // counts as intersecting.
            return bb.Min.X <= maxX && bb.Max.X >= minX
                && bb.Min.Y <= maxY && bb.Max.Y >= minY
                && bb.Min.Z <= maxZ && bb.Max.Z >= minZ;
        }

        // Read a single parameter by name from the instance, falling back to its ElementType.
        public static Parameter ResolveReadParam(Element el, string name)
        {
            // An instance parameter that exists but has no value is still returned here. The type
            // is consulted only when the instance has no parameter of that name at all.
            var p = ResolveParam(el, name);
            if (p != null) return p;
            var type = TypeOf(el);
            if (type == null) return null;
            return ResolveParam(type, name);
        }

        // Comments and ID are BuiltInParameters on most elements (ALL_MODEL_*); LookupParameter misses these.
        static readonly Dictionary<string, BuiltInParameter[]> KnownParams = new Dictionary<string, BuiltInParameter[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Comments"] = new[] { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS },
            ["ID"] = new[] { BuiltInParameter.ALL_MODEL_MARK },
            ["Mark"] = new[] { BuiltInParameter.ALL_MODEL_MARK },
        };

        /// <summary>
        /// Resolves on one element only, with no type fallback. The order matters: a registry GUID
        /// wins over a project or family parameter of the same name. A built-in is used only when
        /// it holds a value, so a blank instance Comments falls through to the type Comments.
        /// </summary>
        public static Parameter ResolveParam(Element el, string name)
        {
            // Shared parameter GUID registry first, then known built-ins, then lookup by name.
            if (Revit.DralelorParameterIds.TryGetGuid(name, out var registryGuid))
            {
                var shared = el.get_Parameter(registryGuid);
                if (shared != null) return shared;
            }
            if (KnownParams.TryGetValue(name, out var builtIns))
            {
                foreach (var bip in builtIns)
                {
                    var bp = el.get_Parameter(bip);
                    if (bp != null && bp.HasValue) return bp;
                }
            }
            // Last resort, by display name; it yields null when no parameter of that name exists.
            return el.LookupParameter(name);
        }

        // Which side(s) a parameter name hit on across a set of elements.
        internal static string ScopeOf(int onInstance, int onTypeOnly) =>
            onTypeOnly == 0 ? "instance" : onInstance == 0 ? "type" : "mixed";

        /// <summary>
        /// Null when the element reports no type id; otherwise the element that id resolves to,
        /// which may itself be null.
        /// </summary>
        static Element TypeOf(Element el)
        {
            var tid = el.GetTypeId();
            return tid == ElementId.InvalidElementId ? null : el.Document.GetElement(tid);
        }

        /// <summary>
        /// Checks existence in the same instance-then-type order as ResolveReadParam, but does not
        /// require a value.
        /// </summary>
        static bool ReadParameterExists(Element el, string name)
        {
            if (ParameterExists(el, name)) return true;
            var type = TypeOf(el);
            return type != null && ParameterExists(type, name);
        }

        /// <summary>
        /// Null when the parameter is missing or unset on both the instance and its type.
        /// </summary>
        public static string ReadParamString(Element el, string name)
            => FormatParam(ResolveReadParam(el, name));

        // Typed read: integer and double parameters as numbers, everything else as text.
        internal static object ReadParamValue(Element el, string name)
        {
            // Used for numeric output. Doubles stay in internal units, rounded to six places.
            var p = ResolveReadParam(el, name);
            return p != null && p.HasValue ? TypedValue(p) : null;
        }

        /// <summary>
        /// ElementId and other storage types fall back to Revit's display string, so ids come out
        /// as names rather than numbers.
        /// </summary>
        static object TypedValue(Parameter p) => p.StorageType switch
        {
            StorageType.Double => Math.Round(p.AsDouble(), 6),
            StorageType.Integer => p.AsInteger(),
            StorageType.String => p.AsString(),
            StorageType.ElementId => p.AsValueString(),
            _ => (object)p.AsValueString(),
        };

        // True when the element has the named param: GUID-bound shared params, known built-ins
        // (Comments/ID/Mark) and lookup by name — not only actual value presence.
        static bool ParameterExists(Element el, string name)
        {
            // Differs from ResolveParam in two ways: it also returns true for a built-in that has
            // no value, and it stops as soon as anything exists. It answers whether the name is
            // defined, not what value to read.
            if (Revit.DralelorParameterIds.TryGetGuid(name, out var guid) && el.get_Parameter(guid) != null)
            {
                return true;
            }
            if (KnownParams.TryGetValue(name, out var builtIns))
            {
                foreach (var bip in builtIns)
                {
                    if (el.get_Parameter(bip) != null) return true;
                }
            }
            return el.LookupParameter(name) != null;
        }

        /// <summary>
        /// Null means the parameter is missing or unset. A whitespace string value is returned as
        /// it is, so callers that treat blank as empty use IsNullOrWhiteSpace.
        /// </summary>
        internal static string FormatParam(Parameter p)
        {
            if (p == null || !p.HasValue)
            {
                return null;
            }
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString();
                case StorageType.Double:
                    // Revit's formatted string as-is with a round-trip fallback.
                    return p.AsValueString() ?? p.AsDouble().ToString("R");
                case StorageType.Integer:
                    // Integer storage also covers yes/no parameters, which read as 0 or 1 here
                    // rather than as text.
                    return p.AsInteger().ToString();
                case StorageType.ElementId:
                    return p.AsValueString();
                default:
                    return p.AsValueString();
            }
        }

        // Raw internal double for a Double-storage parameter; false when unset / wrong storage.
        static bool TryReadParamDouble(Element el, string name, out double value)
        {
            // value is reset first, so a false return always leaves 0.0 and never a stale value.
            value = 0.0;
            var p = ResolveReadParam(el, name);
            // Integer parameters are rejected, so a sum over an integer parameter stays at 0.
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return false;
            value = p.AsDouble();
            return true;
        }

        // Requested field names that no read element carries.
        internal sealed class FieldResolution
        {
            /// <summary>
            /// Field names are matched ordinally, so "comments" and "Comments" are tracked as
            /// different fields.
            /// </summary>
            readonly HashSet<string> _unresolved;

            /// <summary>
            /// A null field list gives an empty set, so Unresolved comes out empty.
            /// </summary>
            internal FieldResolution(IEnumerable<string> fields)
            {
                _unresolved = fields == null
                    ? new HashSet<string>(StringComparer.Ordinal)
                    : new HashSet<string>(fields, StringComparer.Ordinal);
            }

            // Read a field from an element; a still-unresolved field is probed once, since the
            // name may exist with an empty value.
            internal object Read(Element el, string name, bool numeric)
            {
                // The field is marked before the value test. A field that exists but is unset on
                // every element still counts as resolved and reads as null in each row.
                var p = ResolveReadParam(el, name);
                if (p != null)
                {
                    MarkResolved(name);
                }
                else if (_unresolved.Contains(name) && ReadParameterExists(el, name))
                {
                    // ReadParameterExists also accepts a built-in without a value, which
                    // ResolveReadParam skips. This probe runs only while the field is still
                    // unresolved, so it stops after the first hit.
                    MarkResolved(name);
                }
                if (p == null || !p.HasValue)
                {
                    return null;
                }
                // numeric selects TypedValue, which gives numbers in internal units; otherwise the
                // result is the formatted display string.
                return numeric ? TypedValue(p) : (object)FormatParam(p);
            }

            internal void MarkResolved(string name) => _unresolved.Remove(name);

            /// <summary>
            /// Fields are filled in the order given. A repeated field name overwrites its own
            /// earlier value in the row.
            /// </summary>
            internal void Fill(Dictionary<string, object> row, IEnumerable<string> fields, Func<string, object> read)
            {
                foreach (var f in fields)
                {
                    // With fields ["level","Comments"], the row keeps its own level value and only
                    // Comments is read from parameters.
                    if (row.ContainsKey(f))
                    {
                        // Built-in key (id/type/level/...) named as a field: it resolved, and the
                        // value is already in the row.
                        MarkResolved(f);
                        continue;
                    }
                    row[f] = read(f);
                }
            }

            /// <summary>
            /// Sorted ordinally so the output list is stable between runs.
            /// </summary>
            internal List<string> Unresolved
                => _unresolved.OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        // Predicate parameters that no candidate element defines; refuses after the scan.
        internal sealed class PredicateResolution
        {
            /// <summary>
            /// Names are kept in first-seen order after duplicates are dropped; Refusal reports the
            /// first one still listed.
            /// </summary>
            readonly List<string> _unresolved;
            /// <summary>
            /// Counts the elements offered for checking. Zero means the scope was empty, so nothing
            /// can be refused.
            /// </summary>
            int _candidates;

            /// <summary>
            /// parameters is enumerated at once and must not be null; callers pass an empty
            /// sequence when there are no predicates.
            /// </summary>
            internal PredicateResolution(IEnumerable<string> parameters)
            {
                _unresolved = parameters.Distinct(StringComparer.Ordinal).ToList();
            }

            /// <summary>
            /// Call once per scoped element. Each name that the element or its type defines is
            /// dropped for good, so a name only needs to exist on one element in the scope.
            /// </summary>
            internal void Candidate(Func<string, bool> exists)
            {
                _candidates++;
                // Once every name has been found, later elements skip the existence probes.
                if (_unresolved.Count > 0)
                {
                    _unresolved.RemoveAll(name => exists(name));
                }
            }

            /// <summary>
            /// Null when the scope had no elements or every name was found somewhere. Otherwise it
            /// is one refusal naming the first unknown name, with the candidate count.
            /// </summary>
            internal PredicateRefusal Refusal()
            {
                if (_candidates <= 0 || _unresolved.Count <= 0)
                {
                    return null;
                }
                return PredicateRefusal.ParamUnresolved(_unresolved[0], _candidates);
            }

            /// <summary>
            /// Call after the whole scan, so that the count in the refusal covers every candidate.
            /// </summary>
            internal void ThrowIfUnresolved()
            {
                var refusal = Refusal();
                if (refusal != null)
                {
                    throw refusal;
                }
            }
        }

        // Agent-bench: query instances of a category -> optional filter, group-by and
        // numeric sum, in Revit internal units.
        public static Dictionary<string, object> QueryElements(Document doc, string category, string groupBy = null, IReadOnlyList<string> fields = null, string filterParam = null, string filterEquals = null, bool filterEmpty = false, string sumParam = null, bool numeric = false)
        {
            // Category tokens ignore case, and an unknown one fails before any collection starts.
            if (!Categories.TryGetValue(category, out var bic))
            {
                throw new ArgumentException($"Unknown category '{category}'. Known: {string.Join(", ", Categories.Keys)}");
            }
            // WallQueryScope supplies the instances from a collector factory. Its out count is
            // reported as nonPartsExcluded, but only for categories it filters to the Part class.
            var partInstances = WallQueryScope.InstancesWithDropped(() => new FilteredElementCollector(doc), bic, out var classPartsOut);
            var rows = new List<Dictionary<string, object>>();
            var groups = new Dictionary<string, int>();
            double sum = 0.0;
            int total = 0;
            int stackedSkipped = 0;
            // One tracker serves the whole call, so a field counts as resolved if any emitted
            // row's element has it.
            var resolution = new FieldResolution(fields);
            foreach (var el in partInstances)
            {
                // Legacy filter: with filterEmpty, a non-blank value drops the element, and with
                // filterEquals, a value that differs (ignoring case) drops it. When both are set,
                // an element must pass both tests to stay.
                if (filterParam != null)
                {
                    var fv = ReadParamString(el, filterParam);
                    if (filterEmpty && !string.IsNullOrWhiteSpace(fv)
                        || filterEquals != null && !string.Equals(fv, filterEquals, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                // total counts every element that passes the filter, stacked wall parents
                // included.
                total++;
                // Stacked wall parents are excluded from the aggregates only; rows are still emitted.
                int? kindCode = bic == BuiltInCategory.OST_Walls ? WallQueryScope.KindCode(el) : null;
                bool isStackedParent = WallQueryScope.IsStackedParent(kindCode);
                // stackedSkipped is reported only for walls; for other categories kindCode is
                // null.
                if (isStackedParent) stackedSkipped++;
                if (!isStackedParent && groupBy != null)
                {
                    string key;
                    // "level" and "type" are reserved keys, matched ignoring case. Any other name
                    // groups by that parameter's displayed value, and null values go under
                    // "(empty)".
                    switch (groupBy.ToLowerInvariant())
                    {
                        case "level":
                            key = GetLevelName(doc, el) ?? "(no level)";
                            break;
                        case "type":
                            // Untyped elements group under the empty string, because GetTypeName
                            // returns "" for them.
                            key = GetTypeName(el);
                            break;
                        default:
                            key = ReadParamString(el, groupBy) ?? "(empty)";
                            break;
                    }
                    // GetValueOrDefault gives 0 for a new key, so the first element sets the count
                    // to 1.
                    groups[key] = groups.GetValueOrDefault(key) + 1;
                }
                // Sums raw internal values (feet, square feet, cubic feet) from Double-storage
                // parameters only. Elements lacking the parameter add nothing.
                if (!isStackedParent && sumParam != null && TryReadParamDouble(el, sumParam, out var v))
                {
                    sum += v;
                }
                // A row is produced for every filtered element; QueryElements does no paging.
                if (fields != null)
                {
                    var row = new Dictionary<string, object>
                    {
                        ["id"] = el.Id.Value,
                        ["type"] = GetTypeName(el),
                        ["level"] = GetLevelName(doc, el),
                    };
                    // kindCode is added only for walls, and it may be null.
                    if (bic == BuiltInCategory.OST_Walls) row["kindCode"] = kindCode;
                    // id, type, level and kindCode are already in the row, so Fill treats fields
                    // with those names as resolved and does not overwrite them.
                    resolution.Fill(row, fields, f => resolution.Read(el, f, numeric));
                    rows.Add(row);
                }
            }
            var result = new Dictionary<string, object>
            {
                ["category"] = category,
                ["total"] = total,
            };
            if (bic == BuiltInCategory.OST_Walls)
            {
                result["stackedParentsExcludedFromAggregates"] = stackedSkipped;
            }
            // classFilter and nonPartsExcluded appear only when WallQueryScope reports that it
            // filters this category to parts.
            if (WallQueryScope.FiltersToPartClass(bic))
            {
                result["classFilter"] = "Part";
                result["nonPartsExcluded"] = classPartsOut;
            }
            if (groupBy != null) result["groups"] = groups;
            // The sum key echoes the requested parameter name. With no matching Double value the
            // sum is 0.0.
            if (sumParam != null) result["sum"] = new Dictionary<string, object> { [sumParam] = sum };
            if (fields != null) result["rows"] = rows;
            if (numeric && fields != null) result["numericUnits"] = NumericUnitsNote;
            // Listed only when fields were requested; it names only the fields that no element
            // carried.
            if (fields != null) result["unresolvedFields"] = resolution.Unresolved;
            return result;
        }

        // Agent-bench compound query: category + a predicate list (all AND'd) + level + an
        // axis-aligned world bounding box + optional view scope, with optional paging.
        // Counts are reported as `matched` (total matching the filter, before paging).
        internal readonly record struct QueryAggregate(string Op, string Param, string Unit = null);

        // One numeric aggregate accumulator (count/sum/avg/min/max) over candidate parameter values.
        sealed class AggAccumulator
        {
            /// <summary>
            /// Compared ordinally, so the constructor lowercases the op before the lookup.
            /// </summary>
            static readonly HashSet<string> Ops = new HashSet<string>(StringComparer.Ordinal)
                { "count", "sum", "avg", "min", "max" };

            readonly string _op;
            readonly string _param;
            /// <summary>
            /// The unit token as the caller sent it, echoed in refusals and in the result row.
            /// </summary>
            readonly string _unitSent;
            readonly ForgeTypeId _unit; // null = internal units
            /// <summary>
            /// _count counts every element offered. _n counts only elements with a Double value,
            /// and sum, avg, min and max use those.
            /// </summary>
            int _count; double _sum; int _n;
            /// <summary>
            /// Infinite seeds, so the first value replaces them. They are never output, because min
            /// and max require _n &gt; 0.
            /// </summary>
            double _min = double.PositiveInfinity;
            double _max = double.NegativeInfinity;

            /// <summary>
            /// Validation runs in the constructor. CompoundQuery builds its list eagerly, so a bad
            /// aggregate refuses before any element is scanned.
            /// </summary>
            public AggAccumulator(QueryAggregate a)
            {
                _op = a.Op.Trim().ToLowerInvariant();
                if (!Ops.Contains(_op))
                {
                    throw new ArgumentException($"Unknown aggregate op '{a.Op}'. Use count | sum | avg | min | max.");
                }
                // Every op except count needs a parameter. A parameter given with count is echoed
                // but never read.
                if (_op != "count" && string.IsNullOrEmpty(a.Param))
                {
                    throw new ArgumentException($"aggregate op '{_op}' requires a 'parameter'.");
                }
                _param = a.Param;
                // COUNT takes no unit.
                var forbidden = AggregateUnitPlan.ForbiddenArg(_op, a.Unit);
                // AggregateUnitPlan decides which argument is not allowed for the op, and any
                // non-null answer refuses.
                if (forbidden != null)
                {
                    throw PredicateRefusal.ArgumentNotAllowed(
                        forbidden, $"aggregate op 'count' takes no '{forbidden}'.");
                }
                _unitSent = a.Unit;
                // An unknown unit token refuses here rather than during the scan.
                if (a.Unit != null) _unit = ResolveUnit(a.Unit);
            }

            /// <summary>
            /// Adds one element. The caller keeps stacked wall parents out.
            /// </summary>
            public void Add(Element el)
            {
                _count++;
                if (_op == "count" || _param == null)
                {
                    return;
                }
                // A unit that does not fit the parameter's spec refuses UNIT_SPEC_MISMATCH.
                if (_unit != null)
                {
                    // The spec check runs on each element, so the first element whose parameter
                    // cannot take the unit refuses the whole query.
                    RequireSpecTakesUnit(el);
                }
                // Missing, unset or non-Double values leave _n and the running values unchanged.
                if (!TryReadParamDouble(el, _param, out var raw)) return;
                _n++;
                _sum += raw;
                if (raw < _min) _min = raw;
                if (raw > _max) _max = raw;
            }

            /// <summary>
            /// Missing, unset or non-Double parameters pass silently here; TryReadParamDouble then
            /// skips them in Add.
            /// </summary>
            void RequireSpecTakesUnit(Element el)
            {
                var p = ResolveReadParam(el, _param);
                if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return;
                var spec = p.Definition?.GetDataType();
                bool gotSpec = spec != null && !spec.Empty();
                if (!gotSpec || !UnitUtils.IsMeasurableSpec(spec) || !UnitUtils.IsValidUnit(spec, _unit))
                {
                    throw PredicateRefusal.UnitSpecMismatch(
                        _param, gotSpec ? spec.TypeId : null, _unitSent,
                        gotSpec ? ValidTokens(spec) : new List<string>());
                }
            }

            // Unit conversion of an internal result, applied after reduction.
            double? Out(double? internalValue) => internalValue is { } v && _unit != null
                ? UnitUtils.ConvertFromInternalUnits(v, _unit) : internalValue;

            /// <summary>
            /// Reduction happens in internal units, with one conversion at the end. Values of 2 ft
            /// and 4 ft with a millimetre unit give a sum of 1828.8 and an average of 914.4.
            /// </summary>
            public Dictionary<string, object> ToResult()
            {
                var r = new Dictionary<string, object> { ["op"] = _op };
                if (_param != null) r["parameter"] = _param;
                // count is boxed as a double, so every value has one numeric type. With no numeric
                // values, sum is 0 and avg, min and max are null.
                r["value"] = _op switch
                {
                    "count" => (double?)_count,
                    "sum" => Out(_sum),
                    "avg" => _n > 0 ? Out(_sum / _n) : null,
                    "min" => _n > 0 ? Out(_min) : null,
                    "max" => _n > 0 ? Out(_max) : null,
                    _ => null,
                };
                // n = numeric candidates; omitted for count (value IS the count).
                if (_op != "count")
                {
                    // n is how many elements actually contributed a value, which can be fewer than
                    // the elements offered.
                    r["n"] = _n;
                }
                // The row's unit label comes from AggregateUnitPlan, based on the token sent, not
                // on the resolved ForgeTypeId.
                var unit = AggregateUnitPlan.RowUnit(_op, _unitSent);
                if (unit != null)
                {
                    r["unit"] = unit;
                }
                return r;
            }
        }

        /// <summary>
        /// Narrows the category in this order: view scope, predicates (all must match), level name,
        /// then world bounding box. Each match feeds groups and aggregates, and rows within the
        /// page. predicates must not be null, and an empty list matches everything. Op, unit and
        /// aggregate errors surface before the scan; unknown parameters and unit-spec mismatches
        /// surface during or after it.
        /// </summary>
        public static Dictionary<string, object> CompoundQuery(Document doc, string category, IReadOnlyList<QueryPredicate> predicates, string level, double[] bboxMinMm, double[] bboxMaxMm, string viewName, string groupBy, IReadOnlyList<string> fields, IReadOnlyList<QueryAggregate> aggregates, int offset, int limit, bool numeric = false)
        {
            if (!Categories.TryGetValue(category, out var bic))
            {
                throw new ArgumentException($"Unknown category '{category}'. Known: {string.Join(", ", Categories.Keys)}");
            }
            // Reject an unknown predicate op before we even collect.
            ValidatePredicateOps(predicates);
            // View scope: collect only the elements the named view shows.
            Func<FilteredElementCollector> instanceScope;
            // A null or empty view name means the whole document.
            if (!string.IsNullOrEmpty(viewName))
            {
                // Takes the first non-template view whose name matches, ignoring case. A template
                // with the same name is never chosen.
                var view = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"No non-template view named '{viewName}'.");
                // A collector bound to the view returns only what that view shows.
                instanceScope = () => new FilteredElementCollector(doc, view.Id);
            }
            else
            {
                instanceScope = () => new FilteredElementCollector(doc);
            }

            // The box test applies only when both corners have exactly three values; any other
            // shape turns it off.
            bool checkBBox = bboxMinMm != null && bboxMinMm.Length == 3 && bboxMaxMm != null && bboxMaxMm.Length == 3;
            // mm -> internal feet for the spatial comparison.
            double wMinX = 0, wMinY = 0, wMinZ = 0, wMaxX = 0, wMaxY = 0, wMaxZ = 0;
            if (checkBBox)
            {
                // Min and max are taken per axis, so swapped corners still work, and millimetres
                // become feet by dividing by 304.8. Corners [1000,0,0] and [0,3048,3048] give X
                // from 0 to about 3.28 ft, and Y and Z from 0 to 10 ft.
                wMinX = Math.Min(bboxMinMm[0], bboxMaxMm[0]) / 304.8;
                wMinY = Math.Min(bboxMinMm[1], bboxMaxMm[1]) / 304.8;
                wMinZ = Math.Min(bboxMinMm[2], bboxMaxMm[2]) / 304.8;
                wMaxX = Math.Max(bboxMinMm[0], bboxMaxMm[0]) / 304.8;
                wMaxY = Math.Max(bboxMinMm[1], bboxMaxMm[1]) / 304.8;
                wMaxZ = Math.Max(bboxMinMm[2], bboxMaxMm[2]) / 304.8;
            }

            var groups = new Dictionary<string, int>();
            var rows = new List<Dictionary<string, object>>();
            var resolution = new FieldResolution(fields);
            // Each aggregate is validated here, through the accumulator constructor, before the
            // scan.
            var aggs = (aggregates ?? Array.Empty<QueryAggregate>())
                .Select(a => new AggAccumulator(a)).ToList();
            // Per-group aggregates: group key -> one accumulator per requested aggregate.
            var groupAggs = new Dictionary<string, List<AggAccumulator>>();
            int matched = 0;
            int stackedSkipped = 0;
            // Counts matches, not scanned elements. Paging uses it to skip the first offset
            // matches.
            int idx = 0; // matching-element counter for paging
            // Enumerates predicates immediately, so a null list fails here.
            var parameterResolution = new PredicateResolution(predicates.Select(p => p.Param));

            var scopedInstances = WallQueryScope.InstancesWithDropped(instanceScope, bic, out var classPartsOut);
            foreach (var el in scopedInstances)
            {
                // Existence is probed on every scoped element before matching. A predicate
                // parameter counts as known if any element in scope defines it, even one that is
                // later filtered out.
                parameterResolution.Candidate(name => ReadParameterExists(el, name));
                bool ok = true;
                foreach (var pred in predicates)
                {
                    // Stops at the first failing predicate. Later predicates are not evaluated on
                    // that element, so their unit-spec refusals come only from elements that reach
                    // them.
                    if (!MatchPredicate(el, pred)) { ok = false; break; }
                }
                // Elements without a level name never match a requested level.
                if (ok && level != null && !string.Equals(GetLevelName(doc, el), level, StringComparison.OrdinalIgnoreCase)) ok = false;
                if (ok && checkBBox && !IntersectsBBox(el, wMinX, wMinY, wMinZ, wMaxX, wMaxY, wMaxZ)) ok = false;
                if (!ok) continue;

                matched++; // total matching the composed filter, BEFORE paging
                // A match belongs to the page when at least offset matches come before it and the
                // page is not yet full. Offset 10 and limit 5 give rows for the 11th to 15th
                // matches; a limit of 0 or less gives no rows.
                bool inPage = idx >= offset && rows.Count < limit;
                idx++;
                // Stacked wall parents are excluded from the aggregates only.
                int? kindCode = bic == BuiltInCategory.OST_Walls ? WallQueryScope.KindCode(el) : null;
                bool isStackedParent = WallQueryScope.IsStackedParent(kindCode);
                if (isStackedParent) stackedSkipped++;

                // Aggregates cover every match, not just the page. Stacked wall parents are left
                // out here, but they still count in matched and can appear as rows.
                if (!isStackedParent) foreach (var a in aggs) a.Add(el);

                if (!isStackedParent && groupBy != null)
                {
                    string key;
                    switch (groupBy.ToLowerInvariant())
                    {
                        case "level":
                            key = GetLevelName(doc, el) ?? "(no level)";
                            break;
                        case "type":
                            key = GetTypeName(el);
                            break;
                        default:
                            key = ReadParamString(el, groupBy) ?? "(empty)";
                            break;
                    }
                    groups[key] = groups.GetValueOrDefault(key) + 1;
                    // A group's accumulators are created when its key first appears, from the same
                    // aggregate list. aggs.Count > 0 implies that aggregates is non-null.
                    if (aggs.Count > 0)
                    {
                        if (!groupAggs.TryGetValue(key, out var gset))
                        {
                            groupAggs[key] = gset = aggregates.Select(a => new AggAccumulator(a)).ToList();
                        }
                        foreach (var ga in gset) ga.Add(el);
                    }
                }

                // Rows are built only for the page, so unresolvedFields reflects only the elements
                // on this page.
                if (fields != null && inPage)
                {
                    var row = new Dictionary<string, object>
                    {
                        ["id"] = el.Id.Value,
                        ["type"] = GetTypeName(el),
                        ["level"] = GetLevelName(doc, el),
                    };
                    if (bic == BuiltInCategory.OST_Walls) row["kindCode"] = kindCode;
                    resolution.Fill(row, fields, f => resolution.Read(el, f, numeric));
                    rows.Add(row);
                }
            }

            // An unknown predicate parameter anywhere in the category refuses after the scan.
            parameterResolution.ThrowIfUnresolved();

            var result = new Dictionary<string, object>
            {
                ["category"] = category,
                ["matched"] = matched,
                ["total"] = matched, // alias for the matching count
            };
            if (bic == BuiltInCategory.OST_Walls)
            {
                result["stackedParentsExcludedFromAggregates"] = stackedSkipped;
            }
            if (WallQueryScope.FiltersToPartClass(bic))
            {
                result["classFilter"] = "Part";
                result["nonPartsExcluded"] = classPartsOut;
            }
            if (groupBy != null) result["groups"] = groups;
            if (aggs.Count > 0) result["aggregates"] = aggs.Select(a => a.ToResult()).ToList();
            // GroupAggregatesPlan decides, from whether grouping was requested and how many
            // aggregates exist.
            if (GroupAggregatesPlan.Emits(groupBy != null, aggs.Count))
            {
                result["groupAggregates"] = groupAggs.ToDictionary(kv => kv.Key,
                    kv => kv.Value.Select(ga => ga.ToResult()).ToList());
            }
            if (fields != null)
            {
                result["rows"] = rows;
                // offset and limit are echoed as received; returned is the number of rows actually
                // filled.
                result["offset"] = offset;
                result["limit"] = limit;
                result["returned"] = rows.Count;
                if (numeric) result["numericUnits"] = NumericUnitsNote;
                result["unresolvedFields"] = resolution.Unresolved;
            }
            return result;
        }

        // Accept the lowercase operator spellings, plus snake_case variants
        // (`greater_equal`, `less` -> gte/lt).
        static string NormalizeOp(string op)
        {
            // Trims and lowercases, then maps the four word forms. Anything else passes through
            // unchanged for the caller to judge.
            var o = op.Trim().ToLowerInvariant();
            switch (o)
            {
                case "greater": return "gt";
                case "greater_equal": return "gte";
                case "less": return "lt";
                case "less_equal": return "lte";
                default: return o;
            }
        }

        // Whole-list validation so a bad op fails before any element is read.
        static void ValidatePredicateOps(IEnumerable<QueryPredicate> predicates)
        {
            // Checks the whole list, so a bad op fails before any element is read; MatchPredicate
            // repeats the same check as a fallback.
            foreach (var p in predicates)
            {
                var op = NormalizeOp(p.Op);
                if (!PredicateOps.Contains(op))
                {
                    throw new ArgumentException(
                        $"Unknown predicate op '{p.Op}'. Use eq | ne | contains | empty | notempty | gt | lt | gte | lte.");
                }
                if (p.Threshold is { } m)
                {
                    // A {value, unit} threshold only works with a comparison, so eq or contains
                    // with a threshold is refused rather than ignored.
                    if (!IsNumericOp(op))
                    {
                        throw new ArgumentException(
                            $"Predicate on '{p.Param}': a {{value, unit}} threshold needs gt | lt | gte | lte, not '{p.Op}'.");
                    }
                    ResolveUnit(m.Unit); // unknown measure unit refuses here
                }
            }
        }

        /// <summary>
        /// Expects an op that NormalizeOp has already normalised.
        /// </summary>
        static bool IsNumericOp(string op) => op == "gt" || op == "lt" || op == "gte" || op == "lte";

        /// <summary>
        /// Returns ids of category instances that pass both the legacy filterParam test and every
        /// predicate, in collector order. Stacked wall parents are left out entirely, not just from
        /// aggregates. Predicate parameters are checked only on elements that pass the legacy
        /// filter.
        /// </summary>
        public static List<long> CollectIds(Document doc, string category, string filterParam = null, string filterEquals = null, bool filterEmpty = false, IReadOnlyList<QueryPredicate> predicates = null)
        {
            if (!Categories.TryGetValue(category, out var bic))
            {
                throw new ArgumentException($"Unknown category '{category}'. Known: {string.Join(", ", Categories.Keys)}");
            }
            // A null predicate list means no predicate filter, so validation runs only when a list
            // is given.
            if (predicates != null)
            {
                ValidatePredicateOps(predicates);
            }
            var ids = new List<long>();
            var parameterResolution = new PredicateResolution(predicates?.Select(p => p.Param) ?? Array.Empty<string>());
            // Uses Instances rather than InstancesWithDropped, because no excluded count is
            // reported here.
            foreach (var el in WallQueryScope.Instances(() => new FilteredElementCollector(doc), bic))
            {
                // Stacked wall parents are skipped.
                if (bic == BuiltInCategory.OST_Walls
                    && WallQueryScope.IsStackedParent(WallQueryScope.KindCode(el)))
                {
                    continue;
                }
                if (filterParam != null)
                {
                    var v = ReadParamString(el, filterParam);
                    if (filterEmpty && !string.IsNullOrWhiteSpace(v)
                        || filterEquals != null && !string.Equals(v, filterEquals, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                // Runs before matching, so existence is probed even on elements the predicates
                // then reject.
                parameterResolution.Candidate(name => ReadParameterExists(el, name));
                // All stops at the first predicate that fails.
                if (predicates == null || predicates.All(p => MatchPredicate(el, p)))
                {
                    ids.Add(el.Id.Value);
                }
            }
            // Thrown after the scan; when a name is unknown, the ids already gathered are
            // discarded.
            parameterResolution.ThrowIfUnresolved();
            return ids;
        }

        // A preset's own parameter filter applied to caller ids -> the filtered ids.
        public static List<long> FilterIds(Document doc, IEnumerable<long> ids, string filterParam = null, string filterEquals = null, bool filterEmpty = false, IReadOnlyList<QueryPredicate> predicates = null)
        {
            // Applies the same filtering as CollectIds to caller ids, with no category check and
            // no stacked-parent skip. Ids keep their given order and any repeats.
            if (predicates != null)
            {
                ValidatePredicateOps(predicates);
            }
            var kept = new List<long>();
            var parameterResolution = new PredicateResolution(predicates?.Select(p => p.Param) ?? Array.Empty<string>());
            foreach (var id in ids)
            {
                var el = doc.GetElement(new ElementId(id));
                // Ids not found in the document are dropped silently and never count as
                // candidates.
                if (el == null) continue;
                if (filterParam != null)
                {
                    var v = ReadParamString(el, filterParam);
                    if (filterEmpty && !string.IsNullOrWhiteSpace(v)
                        || filterEquals != null && !string.Equals(v, filterEquals, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                parameterResolution.Candidate(name => ReadParameterExists(el, name));
                if (predicates == null || predicates.All(p => MatchPredicate(el, p)))
                {
                    kept.Add(id);
                }
            }
            parameterResolution.ThrowIfUnresolved();
            return kept;
        }

        // Agent-bench inspect: raw facts for a page of element ids, with stale ids counted.
        public static Dictionary<string, object> InspectIds(Document doc, IReadOnlyCollection<long> ids, int offset, int limit, IReadOnlyList<string> fields, bool numeric = false)
        {
            // Liveness is checked over all ids before paging, so offset and limit apply to live
            // ids. With 5 ids of which 2 are deleted, offset 1 and limit 2 give rows for the 2nd
            // and 3rd live ids.
            var live = new List<long>();
            foreach (var id in ids)
            {
                if (doc.GetElement(new ElementId(id)) != null) live.Add(id);
            }
            var rows = new List<Dictionary<string, object>>();
            var resolution = new FieldResolution(fields);
            // Each live id is looked up a second time here to build its row.
            foreach (var id in live.Skip(offset).Take(limit))
            {
                var el = doc.GetElement(new ElementId(id));
                // The built-in keys go in first, so fields with the same names (id, category,
                // type, level, className, isElementType, builtInCategory) resolve to these values.
                var row = new Dictionary<string, object>
                {
                    ["id"] = id,
                    ["category"] = el.Category?.Name,
                    ["type"] = GetTypeName(el),
                    ["level"] = GetLevelName(doc, el),
                    ["className"] = el.GetType().Name,
                    ["isElementType"] = el is ElementType,
                    ["builtInCategory"] = BuiltInCategoryName(el),
                };
                if (fields != null)
                {
                    resolution.Fill(row, fields, f => resolution.Read(el, f, numeric));
                }
                rows.Add(row);
            }
            // total counts every id as given, repeats included; stale is total minus live.
            var result = new Dictionary<string, object>
            {
                ["total"] = ids.Count,
                ["live"] = live.Count,
                ["stale"] = ids.Count - live.Count,
                ["offset"] = offset,
                ["limit"] = limit,
                ["rows"] = rows,
            };
            if (numeric) result["numericUnits"] = NumericUnitsNote;
            if (fields != null) result["unresolvedFields"] = resolution.Unresolved;
            return result;
        }

        /// <summary>
        /// Returns the enum name of the element's built-in category, or null when it has no
        /// category, a category that is not built in, or a value the enum does not define.
        /// </summary>
        internal static string BuiltInCategoryName(Element el)
        {
            var bic = el.Category?.BuiltInCategory;
            if (bic is { } b && b != BuiltInCategory.INVALID && Enum.IsDefined(typeof(BuiltInCategory), b))
            {
                return b.ToString();
            }
            return null;
        }

        // Agent-bench describe-params: the parameters found on a bounded sample of the target
        // elements (and optionally their types), with scope, storage, value counts and samples.
        const int DescribeScanLimit = 500;
        /// <summary>
        /// Cap on parameter rows in the output; truncatedParameters reports when more names were
        /// seen.
        /// </summary>
        const int DescribeMaxRows = 300;
        /// <summary>
        /// Longer samples are cut to this many characters, followed by an ellipsis.
        /// </summary>
        const int DescribeSampleChars = 80;

        /// <summary>
        /// Per-name tallies across all scanned elements.
        /// </summary>
        sealed class ParamAgg
        {
            /// <summary>
            /// Number of times the name was recorded, one per element at most, whether on the
            /// instance or the type.
            /// </summary>
            public int Present;
            public int OnInstance;
            /// <summary>
            /// Hits recorded as type-side. ScopeOf turns OnInstance and OnTypeOnly into "instance",
            /// "type" or "mixed".
            /// </summary>
            public int OnTypeOnly;
            public int WithValue;
            /// <summary>
            /// Elements where ResolveParam on the owner returned a parameter that is not read-only.
            /// </summary>
            public int Writable;
            /// <summary>
            /// Spec of the first Double hit that has one.
            /// </summary>
            public ForgeTypeId Spec;
            /// <summary>
            /// Set once a later Double hit has a different spec.
            /// </summary>
            public bool SpecMixed;
            /// <summary>
            /// Storage type of the first hit, replaced by "Mixed" once a different storage is seen.
            /// </summary>
            public string StorageType = "";
            public readonly List<string> Samples = new List<string>();
        }

        /// <summary>
        /// With scope "type", each element's own parameters count as type-side hits and the extra
        /// type pass is skipped. With any other scope they count as instance hits, and
        /// includeTypeParameters adds the type's parameters.
        /// </summary>
        public static Dictionary<string, object> DescribeParameters(Document doc, IReadOnlyCollection<long> ids, string scope = "instance", bool includeTypeParameters = true)
        {
            var acc = new Dictionary<string, ParamAgg>(StringComparer.Ordinal);
            bool includeType = scope == "type";
            int scanned = 0;

            // seenNames is shared by an element's instance and type passes, so a name present on
            // both counts once, as an instance hit.
            void Collect(Element owner, Parameter param, bool onType, HashSet<string> seenNames)
            {
                var name = param.Definition?.Name;
                // Unnamed definitions are skipped.
                if (string.IsNullOrEmpty(name) || !seenNames.Add(name)) return;
                var storage = param.StorageType.ToString();
                if (!acc.TryGetValue(name, out var agg))
                {
                    acc[name] = agg = new ParamAgg { StorageType = storage };
                }
                else if (agg.StorageType != storage)
                {
                    agg.StorageType = "Mixed";
                }
                if (param.StorageType == StorageType.Double)
                {
                    var dataType = param.Definition?.GetDataType();
                    if (dataType != null && !dataType.Empty())
                    {
                        if (agg.Spec == null) agg.Spec = dataType;
                        else if (agg.Spec != dataType) agg.SpecMixed = true;
                    }
                }
                agg.Present++;
                if (onType) agg.OnTypeOnly++;
                else agg.OnInstance++;
                // Writability is judged by resolving the name again on the owner, which can pick a
                // different parameter of the same name, such as a registry GUID parameter.
                var resolved = ResolveParam(owner, name);
                if (resolved != null && !resolved.IsReadOnly) agg.Writable++;
                var shown = FormatParam(param);
                if (!string.IsNullOrWhiteSpace(shown))
                {
                    agg.WithValue++;
                    // Keeps up to three distinct samples. A repeated value does not use a slot, so
                    // later elements can still add new ones.
                    if (agg.Samples.Count < 3)
                    {
                        var sample = shown.Length <= DescribeSampleChars ? shown : shown.Substring(0, DescribeSampleChars) + "…";
                        if (!agg.Samples.Contains(sample)) agg.Samples.Add(sample);
                    }
                }
            }

            foreach (var id in ids)
            {
                // Stops after 500 existing elements. Missing ids are skipped and do not count
                // toward scanned, while targetCount counts every id given.
                if (scanned >= DescribeScanLimit) break;
                var el = doc.GetElement(new ElementId(id));
                if (el == null) continue;
                scanned++;
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (Parameter p in el.Parameters)
                {
                    Collect(el, p, includeType, seen);
                }
                if (!includeType && includeTypeParameters)
                {
                    var type = TypeOf(el);
                    if (type != null)
                    {
                        foreach (Parameter p in type.Parameters)
                        {
                            Collect(type, p, true, seen);
                        }
                    }
                }
            }
            // Sorted by name ignoring case before the row cap, so the cap keeps the first 300
            // names alphabetically.
            var ordered = acc.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
            var units = doc.GetUnits();
            var parameters = ordered.Take(DescribeMaxRows).Select(kv =>
            {
                var row = new Dictionary<string, object>
                {
                    ["name"] = kv.Key,
                    ["scope"] = ScopeOf(kv.Value.OnInstance, kv.Value.OnTypeOnly),
                    ["storageType"] = kv.Value.StorageType,
                    ["present"] = kv.Value.Present,
                    ["withValue"] = kv.Value.WithValue,
                    ["writableCount"] = kv.Value.Writable,
                    ["readOnly"] = kv.Value.Writable == 0,
                    ["samples"] = kv.Value.Samples,
                };
                var spec = kv.Value.Spec;
                // Spec is reported as "Mixed" when hits disagreed. A display unit is given only
                // for a single measurable spec, taken from the document's format options.
                ParamUnits.AddTo(row, kv.Value.StorageType,
                    !kv.Value.SpecMixed ? spec?.TypeId : "Mixed",
                    spec != null && !kv.Value.SpecMixed && UnitUtils.IsMeasurableSpec(spec)
                        ? units.GetFormatOptions(spec).GetUnitTypeId().TypeId : null);
                return row;
            }).ToList();
            return new Dictionary<string, object>
            {
                ["targetCount"] = ids.Count,
                ["scanned"] = scanned,
                ["targetScope"] = scope,
                ["parameters"] = parameters,
                ["truncatedParameters"] = ordered.Count > DescribeMaxRows,
            };
        }

        // Agent-bench list-rooms: every room with name, number, level, area and placement.
        public static List<Dictionary<string, object>> ListRooms(Document doc)
        {
            // Lists every room instance, placed or not. areaSqM is rounded to three places, and
            // placed requires both a positive area and a location.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .Cast<Room>().Select(r => new Dictionary<string, object>
                {
                    ["id"] = r.Id.Value,
                    ["name"] = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                    ["number"] = r.Number,
                    ["level"] = r.Level?.Name,
                    // Square meters
                    ["areaSqM"] = Math.Round(r.Area / SqFtPerSqM, 3),
                    ["placed"] = r.Area > 0 && r.Location != null,
                }).ToList();
        }

        // Agent-bench list-sheets: sheets + their placed views (sheet-authoring check).
        public static List<Dictionary<string, object>> ListSheetsAndViews(Document doc)
        {
            // Sheets are sorted by sheet number with the culture-aware default string comparison.
            // Placed view ids that do not resolve to a View are dropped from each list.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().OrderBy(s => s.SheetNumber).Select(s => new Dictionary<string, object>
                {
                    ["id"] = s.Id.Value,
                    ["number"] = s.SheetNumber,
                    ["name"] = s.Name,
                    ["views"] = s.GetAllPlacedViews()
                        .Select(vid => (doc.GetElement(vid) as View)?.Name)
                        .Where(n => n != null).ToList(),
                }).ToList();
        }

        // Agent-bench list-views: every non-template view (id, name, type) + whether it is
        // already placed on a sheet.
        public static List<Dictionary<string, object>> ListViews(Document doc)
        {
            // views already placed on a sheet
            var placed = new HashSet<long>();
            // Set of every view id placed on any sheet, built once so each view's onSheet test is
            // a single lookup.
            foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                foreach (var vid in s.GetAllPlacedViews()) placed.Add(vid.Value);
            }
            // Every non-template View the collector returns is listed.
            return new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>().Where(v => !v.IsTemplate)
                .Select(v => new Dictionary<string, object>
                {
                    ["id"] = v.Id.Value,
                    ["name"] = v.Name,
                    ["viewType"] = v.ViewType.ToString(),
                    ["onSheet"] = placed.Contains(v.Id.Value),
                }).ToList();
        }

        // Agent-bench list-assemblies: each AssemblyInstance with its type name, naming
        // category, members by category, its views and the sheets they are placed on. Read-only.
        public static List<Dictionary<string, object>> ListAssemblies(Document doc)
        {
            // 1) the sheet each view is placed on
            var viewSheet = new Dictionary<long, Dictionary<string, object>>(); // viewId -> sheetInfo
            // Maps each placed view id to its sheet. When a view sits on several sheets, the last
            // sheet the collector yields wins.
            foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                var info = SheetInfo(s);
                foreach (var vid in s.GetAllPlacedViews()) viewSheet[vid.Value] = info;
            }
            // 1b) schedules placed via ScheduleSheetInstance
            foreach (var ssi in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
            {
                // Schedule placements are keyed by schedule id and point to their owner sheet;
                // instances whose owner is not a sheet are skipped.
                if (doc.GetElement(ssi.OwnerViewId) is ViewSheet s) viewSheet[ssi.ScheduleId.Value] = SheetInfo(s);
            }

            // 2) every view, keyed by the assembly it documents (+ its sheet placement)
            var viewsByAssembly = new Dictionary<long, List<Dictionary<string, object>>>();
            foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                if (v.IsTemplate) continue;
                ElementId aid;
                // Views that throw for this property are skipped rather than failing the whole
                // listing.
                try { aid = v.AssociatedAssemblyInstanceId; } catch { continue; } // not every view supports it
                if (aid == ElementId.InvalidElementId) continue;
                if (!viewsByAssembly.TryGetValue(aid.Value, out var list))
                    viewsByAssembly[aid.Value] = list = new List<Dictionary<string, object>>();
                list.Add(new Dictionary<string, object>
                {
                    ["viewId"] = v.Id.Value,
                    ["name"] = v.Name,
                    ["viewType"] = v.ViewType.ToString(),
                    ["sheet"] = viewSheet.GetValueOrDefault(v.Id.Value),
                });
            }

            // 3) every AssemblyInstance
            var results = new List<Dictionary<string, object>>();
            foreach (var asm in new FilteredElementCollector(doc).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>())
            {
                var memberIds = asm.GetMemberIds();
                var byCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var sample = new List<long>();
                // Member ids up to MemberIdsCap; `memberIdsTruncated` tells whether the list is complete.
                var members = new List<long>();
                // A single pass collects the first ten ids as a sample and the first MemberIdsCap
                // ids, and counts all members by category. Members whose element or category is
                // missing count under "(no category)".
                foreach (var mid in memberIds)
                {
                    if (sample.Count < 10) sample.Add(mid.Value);
                    if (members.Count < MemberIdsCap) members.Add(mid.Value);
                    var cat = doc.GetElement(mid)?.Category?.Name ?? "(no category)";
                    byCat[cat] = byCat.GetValueOrDefault(cat) + 1;
                }
                string namingCat = null;
                // A naming category that cannot be resolved leaves naming null.
                try
                {
                    if (asm.NamingCategoryId != ElementId.InvalidElementId)
                        namingCat = Category.GetCategory(doc, asm.NamingCategoryId)?.Name;
                }
                catch { /* naming category not resolvable */ }

                // Assemblies with no views get an empty list, so viewCount is 0 and sheets is
                // empty.
                var views = viewsByAssembly.GetValueOrDefault(asm.Id.Value) ?? new List<Dictionary<string, object>>();
                // sheets lists each distinct sheet once, by sheetId, taken from the views' sheet
                // entries.
                var result = new Dictionary<string, object>
                {
                    // `id` = this assembly instance; `name` = its AssemblyType name.
                    ["id"] = asm.Id.Value,
                    ["name"] = asm.AssemblyTypeName,
                    // The assembly's naming category.
                    ["naming"] = namingCat,
                    ["memberCount"] = memberIds.Count,
                    ["membersByCategory"] = byCat,
                    ["sampleMemberIds"] = sample,
                    ["memberIds"] = members,
                    ["memberIdsTruncated"] = memberIds.Count > members.Count,
                    ["level"] = GetLevelName(doc, asm),
                    ["viewCount"] = views.Count,
                    ["views"] = views,
                    ["sheets"] = views.Select(vw => vw["sheet"] as Dictionary<string, object>)
                        .Where(sh => sh != null).GroupBy(sh => (long)sh["sheetId"])
                        .Select(g => g.First()).ToList(),
                };
                results.Add(result);
            }
            // Ordered by assembly type name ignoring case; a null name sorts as "".
            return results.OrderBy(r => (string)r["name"] ?? "", StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Shared sheet summary, used as the sheet entry for both views and schedules.
        /// </summary>
        static Dictionary<string, object> SheetInfo(ViewSheet s) => new Dictionary<string, object>
        {
            ["sheetId"] = s.Id.Value,
            ["number"] = s.SheetNumber,
            ["name"] = s.Name,
        };

        // Agent-bench sheet-layout: title block family+type, viewport positions, the view's
        // scale + detail level, and the schedules placed on the sheet with their columns.
        // Pure Revit-API reads, no mutation.
        static Dictionary<string, object> SheetLayoutCore(Document doc, ViewSheet sheet)
        {
            // Title block family + type: the instance on the sheet's Title Blocks category.
            Dictionary<string, object> titleblock = null;
            // Only the first title block instance found on the sheet is reported; a sheet without
            // one gives null.
            var tbInst = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .FirstElement();
            if (tbInst != null)
            {
                // typeId is read from the instance even when the type element does not resolve; in
                // that case family and type are null.
                var tbType = doc.GetElement(tbInst.GetTypeId()) as ElementType;
                titleblock = new Dictionary<string, object>
                {
                    ["typeId"] = tbInst.GetTypeId().Value,
                    ["family"] = tbType?.FamilyName,
                    ["type"] = tbType?.Name,
                };
            }
            // Viewports: view facts, box center and box size.
            var viewports = new List<Dictionary<string, object>>();
            foreach (var vpId in sheet.GetAllViewports())
            {
                // Viewport ids that do not resolve are skipped.
                var vp = doc.GetElement(vpId) as Viewport;
                if (vp == null) continue;
                var v = doc.GetElement(vp.ViewId) as View;
                // Center and box size are in sheet coordinates, in internal feet, rounded to four
                // places.
                var center0 = vp.GetBoxCenter();
                var outline0 = vp.GetBoxOutline();
                // The template name is given only when the view has a template assigned.
                var tmpl = v != null
                    && v.ViewTemplateId != ElementId.InvalidElementId
                    ? doc.GetElement(v.ViewTemplateId)?.Name
                    : null;
                viewports.Add(new Dictionary<string, object>
                {
                    ["viewId"] = vp.ViewId.Value,
                    ["name"] = v?.Name,
                    ["viewType"] = v?.ViewType.ToString(),
                    ["scale"] = v?.Scale,
                    ["detailLevel"] = v?.DetailLevel.ToString(),
                    ["displayStyle"] = v?.DisplayStyle.ToString(),
                    ["cropVisible"] = v?.CropBoxVisible,
                    ["viewTemplate"] = tmpl,
                    ["centerX"] = Math.Round(center0.X, 4),
                    ["centerY"] = Math.Round(center0.Y, 4),
                    ["boxW"] = Math.Round(outline0.MaximumPoint.X - outline0.MinimumPoint.X, 4),
                    ["boxH"] = Math.Round(outline0.MaximumPoint.Y - outline0.MinimumPoint.Y, 4),
                });
            }
            // Placed schedules: origin point + every column's name, width and hidden flag, in field order.
            var schedules = new List<Dictionary<string, object>>();
            // The collector is scoped to the sheet, so only schedules placed on this sheet are
            // listed.
            foreach (var si in new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
            {
                var vs = doc.GetElement(si.ScheduleId) as ViewSchedule;
                var pt = si.Point;
                var cols = new List<Dictionary<string, object>>();
                var def = vs?.Definition;
                if (def != null)
                {
                    // Columns are listed in field order; hidden fields are included, with hidden
                    // set to true.
                    for (int f = 0; f < def.GetFieldCount(); f++)
                    {
                        var field = def.GetField(f);
                        cols.Add(new Dictionary<string, object>
                        {
                            ["name"] = field.GetName(),
                            ["width"] = Math.Round(field.GridColumnWidth, 4),
                            ["hidden"] = field.IsHidden,
                        });
                    }
                }
                schedules.Add(new Dictionary<string, object>
                {
                    ["scheduleId"] = si.ScheduleId.Value,
                    ["name"] = vs?.Name,
                    ["itemized"] = vs?.Definition?.IsItemized,
                    ["fieldCount"] = vs?.Definition?.GetFieldCount(),
                    ["columns"] = cols,
                    ["pointX"] = Math.Round(pt.X, 4),
                    ["pointY"] = Math.Round(pt.Y, 4),
                });
            }
            // Layout keys that callers merge into their own result dictionaries.
            return new Dictionary<string, object>
            {
                ["sheet"] = new Dictionary<string, object>
                {
                    ["sheetId"] = sheet.Id.Value,
                    ["number"] = sheet.SheetNumber,
                    ["sheetName"] = sheet.Name,
                },
                ["titleblock"] = titleblock,
                ["viewports"] = viewports,
                ["schedules"] = schedules,
            };
        }

        // Sheet layout of the sheet associated with an assembly (null sheet when none).
        public static Dictionary<string, object> AssemblySheetLayout(Document doc, long assemblyId)
        {
            // Throws when the id does not resolve to an AssemblyInstance.
            var asm = doc.GetElement(new ElementId(assemblyId)) as AssemblyInstance
                ?? throw new ArgumentException($"No AssemblyInstance with id {assemblyId}.");
            // Finds the first sheet whose associated assembly is this one. Sheets that throw for
            // the property count as no match.
            var sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(s => { try { return s.AssociatedAssemblyInstanceId == asm.Id; } catch { return false; } });
            var result = new Dictionary<string, object> { ["assemblyId"] = assemblyId, ["name"] = asm.AssemblyTypeName };
            // Without an associated sheet, the result holds only assemblyId, name and a null
            // sheet.
            if (sheet == null) { result["sheet"] = null; return result; }
            // The layout keys are copied into the result, adding sheet, titleblock, viewports and
            // schedules.
            foreach (var kv in SheetLayoutCore(doc, sheet)) result[kv.Key] = kv.Value;
            return result;
        }

        public static Dictionary<string, object> SheetLayout(Document doc, long sheetId)
        {
            // Throws when the id does not resolve to a ViewSheet.
            var sheet = doc.GetElement(new ElementId(sheetId)) as ViewSheet
                ?? throw new ArgumentException($"No ViewSheet with id {sheetId}.");
            long? assocAssemblyId = null;
            // Stays null when the sheet has no associated assembly or the property throws.
            try { if (sheet.AssociatedAssemblyInstanceId != ElementId.InvalidElementId) assocAssemblyId = sheet.AssociatedAssemblyInstanceId.Value; } catch { }
            var result = new Dictionary<string, object> { ["associatedAssemblyId"] = assocAssemblyId };
            foreach (var kv in SheetLayoutCore(doc, sheet)) result[kv.Key] = kv.Value;
            return result;
        }

        // Agent-bench doc-warnings: the postcondition/gate one-pager.
        public static Dictionary<string, object> Warnings(Document doc)
        {
            // warningCount is the raw number of document warnings. unplacedRooms uses the negation
            // of ListRooms's placed test.
            var warnings = doc.GetWarnings();
            var unplacedRooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().Cast<Room>()
                .Count(r => r.Area <= 0 || r.Location == null);
            // Sheet numbers are grouped by exact string equality, and only numbers used more than
            // once are listed, with their counts.
            var dupSheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .GroupBy(s => s.SheetNumber).Where(g => g.Count() > 1)
                .Select(g => new Dictionary<string, object> { ["number"] = g.Key, ["count"] = g.Count() }).ToList();
            return new Dictionary<string, object>
            {
                ["warningCount"] = warnings.Count,
                ["unplacedRooms"] = unplacedRooms,
                ["duplicateSheetNumbers"] = dupSheets,
            };
        }

        // Agent-bench ui-state: active view + selection.
        public static Dictionary<string, object> UiState(UIDocument uidoc)
        {
            // Each selected id is reported with its category name, which is null when the element
            // or its category is missing.
            var doc = uidoc.Document;
            var sel = uidoc.Selection.GetElementIds().Select(id => new Dictionary<string, object>
            {
                ["id"] = id.Value, ["category"] = doc.GetElement(id)?.Category?.Name,
            }).ToList();
            // Both keys are null when there is no active view.
            var ui = new Dictionary<string, object> { ["activeView"] = doc.ActiveView?.Name, ["activeViewType"] = doc.ActiveView?.ViewType.ToString() };
            // Guarded active-view reads: level/scale/detailLevel stay null where Revit throws.
            ReadActiveViewContext(doc.ActiveView, ui);
            ui["selectionCount"] = sel.Count;
            ui["selection"] = sel;
            return ui;
        }

        /// <summary>
        /// Each read is guarded separately, so a failing property leaves only its own key null.
        /// With no view, ContextFieldsPlan receives nulls for every value.
        /// </summary>
        static void ReadActiveViewContext(View view, Dictionary<string, object> target)
        {
            if (view == null)
            {
                ContextFieldsPlan.AddActiveViewKeys(target, null, null, null, null);
                return;
            }
            string level = null;
            // Only plan views supply a level name, read from their GenLevel.
            try { level = ContextFieldsPlan.Level(view is ViewPlan, (view as ViewPlan)?.GenLevel?.Name); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { /* no associated level */ }
            int? scale = null;
            try { scale = view.Scale; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { /* no scale on this view type */ }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { /* no scale on this view type */ }
            string detailLevel = null;
            try { detailLevel = view.DetailLevel.ToString(); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { /* no detail level */ }
            // The view id is passed to ContextFieldsPlan as a long.
            ContextFieldsPlan.AddActiveViewKeys(target, (long)view.Id.Value, level, scale, detailLevel);
        }

        // Agent-bench doc-info: document identity, length unit, project base point, link count
        // and the synced-element count.
        public static Dictionary<string, object> DocInfo(Document doc)
        {
            // The document's display length unit, not the internal foot.
            string lengthUnitId = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId().TypeId;
            // The first project base point instance, or null when none is found.
            var basePoint = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint).WhereElementIsNotElementType().FirstOrDefault() as BasePoint;
            // Offsets and elevation are raw internal feet, rounded to four places; a missing
            // parameter reads as 0.
            var basePointRow = basePoint == null ? null : new Dictionary<string, object>
            {
                ["ewFt"] = Math.Round(basePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM)?.AsDouble() ?? 0.0, 4),
                ["nsFt"] = Math.Round(basePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM)?.AsDouble() ?? 0.0, 4),
                ["elevFt"] = Math.Round(basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM)?.AsDouble() ?? 0.0, 4),
            };
            var linked = AnsweringDocument.LinkCount(doc);
            // ctaiElementCount(Scope) are compatibility aliases of syncedElementCount(Scope).
            var origin = Revit.SharedParameterHelper.CurrentOrigin(doc);
            // ContextFieldsPlan derives, from the current origin, the origin used for counting and
            // the scope label reported with it.
            var (syncedOrigin, syncedScope) = ContextFieldsPlan.SyncedOrigin(origin);
            var syncedCount = Revit.ModelQueryService.CountSyncedElements(doc, syncedOrigin);
            return new Dictionary<string, object>
            {
                ["creationGuid"] = doc.CreationGUID.ToString(),
                ["title"] = doc.Title,
                ["isWorkshared"] = doc.IsWorkshared,
                ["linkCount"] = linked,
                ["lengthUnit"] = lengthUnitId,
                ["projectBasePoint"] = basePointRow,
                ["syncedElementCount"] = syncedCount,
                ["syncedElementCountScope"] = syncedScope,
                ["ctaiElementCount"] = syncedCount,
                ["ctaiElementCountScope"] = syncedScope,
            };
        }

        /// <summary>
        /// The level name is the first item of the tuple that LevelSourceOf returns.
        /// </summary>
        internal static string GetLevelName(Document doc, Element el)
            => Revit.ModelQueryService.LevelSourceOf(doc, el).Item1;

        /// <summary>
        /// Returns the empty string, not null, for untyped elements or a type id that does not
        /// resolve, so group keys and rows never hold null here.
        /// </summary>
        internal static string GetTypeName(Element el)
        {
            var tId = el.GetTypeId();
            if (tId == ElementId.InvalidElementId)
            {
                return "";
            }
            return el.Document.GetElement(tId)?.Name ?? "";
        }
    }
}
