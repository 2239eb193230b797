/*
 * Binds two shared text parameters into a Revit document and writes a room's baseline list into
 * one of them. EnsureBindings points the application at a throwaway shared-parameter file and
 * creates a definition group there. It then calls BindOne for Rooms and for Lines, collecting
 * diagnostic text, restores the previous file path, and picks a mechanism name from which bindings
 * took. WriteRoomBaselines relies on the Rooms binding already existing and stores entries through
 * FormatBaselineList, so the stored order is deterministic.
 */
using System.IO;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The durable room &lt;-&gt; baseline association: binds the shared parameters that carry it
/// and writes a room's baseline list.
/// </summary>
public static class MelnetroAssociation
{
    /// <summary>The room-name parameter bound on the Lines category.</summary>
    public const string RoomNameParameterName = "MFX - General - Room name";

    /// <summary>
    /// The room's baseline list, as <c>roomNumber|faceIndex|elementId|lengthMm</c> entries
    /// separated by <c>"; "</c>. See <see cref="FormatBaselineList"/>, <see cref="WriteRoomBaselines"/>.
    /// </summary>
    public const string BaselinesParameterName = "MFX - Baselines";

    /// <summary>
    /// Group created inside the temporary shared-parameter file to hold the new definitions.
    /// </summary>
    private const string DefinitionGroupName = "Melnetro";

    /// <summary>The association routes' mechanism names.</summary>
    public const string MechanismLineParam = "line-param";
    /// <summary>
    /// The mechanism names are chosen in EnsureBindings, one for each outcome of the two bindings.
    /// </summary>
    public const string MechanismRoomParam = "room-param";
    public const string MechanismSidecarOnly = "sidecar-only";

    /// <summary>
    /// Fixed GUIDs, so every run creates the definitions with the same shared-parameter identity.
    /// </summary>
    private static readonly Guid RoomNameGuid = new Guid("D2A7C6E4-9B31-4F58-8E0A-1C5B7D93F204");
    private static readonly Guid BaselinesGuid = new Guid("A4F1B08D-6C27-4E93-B5D1-0F8A2E64C37B");

    /// <summary>One baseline line assigned to a room.</summary>
    public readonly record struct BaselineRef(string RoomNumber, int FaceIndex, long ElementId, double LengthMm);

    /// <summary>Formats the baselines ordered by face index, then element id.</summary>
    public static string FormatBaselineList(IEnumerable<BaselineRef> baselines) =>
        string.Join("; ", baselines
            .OrderBy(b => b.FaceIndex).ThenBy(b => b.ElementId)
            .Select(b => $"{b.RoomNumber}|{b.FaceIndex}|{b.ElementId}|{b.LengthMm:F1}"));

    /// <summary>
    /// Binds <see cref="BaselinesParameterName"/> on Rooms and <see cref="RoomNameParameterName"/>
    /// on Lines through a temporary shared-parameter file, and returns the mechanism that took.
    /// </summary>
    public static Dralelor.RevitPlugin.Models.MelnetroAssociationVerdict EnsureBindings(Document doc)
    {
        // Example: entries for faces 2 and 0 come out face 0 first, and a length of 1234.56
        // formats as 1234.6; empty input gives an empty string.
        var app = doc.Application;
        // Kept so the finally block can restore the user's setting; without it the application
        // would stay pointed at a deleted temp file.
        var original = app.SharedParametersFilename;
        var tempPath = Path.GetTempFileName();
        var baselinesCreated = false;
        var roomNameCreated = false;
        var linesAllowBinding = false;
        var why = "";

        // Any failure in setup or group creation lands in the outer catch, leaving both flags
        // false, so the result is sidecar-only.
        try
        {
            app.SharedParametersFilename = tempPath;
            var group = app.OpenSharedParameterFile().Groups.Create(DefinitionGroupName);

            try
            {
                // widenExisting is true here, so an existing same-named binding on other
                // categories gets Rooms added to it.
                baselinesCreated = BindOne(doc, group, BaselinesParameterName, BaselinesGuid,
                    "Melnetro: the MFX-BM LINE baselines bounding this room, as " +
                    "roomNumber|faceIndex|elementId|lengthMm entries separated by '; '. " +
                    "The roomNumber+faceIndex pair is the stable natural key; the ElementId " +
                    "is a volatile Revit handle valid only in this file.",
                    BuiltInCategory.OST_Rooms, true, out var baselinesWhy);
                // A failed Rooms binding is only recorded; the Lines attempt still runs.
                if (!baselinesCreated) why = "Room binding did not take: " + baselinesWhy + ". ";
            }
            catch (Exception ex) { why = "Room binding threw: " + ex.Message + ". "; }

            var lines = doc.Settings.Categories[BuiltInCategory.OST_Lines];
            if (lines is null)
            {
                why += "This document exposes no Lines category at all.";
            }
            else
            {
                linesAllowBinding = lines.AllowsBoundParameters;
                why += $"Category.AllowsBoundParameters = {linesAllowBinding}; ";
                // A fresh set, so a false result means Revit refused the category rather than a
                // duplicate.
                var added = new CategorySet().Insert(lines);
                why += $"CategorySet.Insert(Lines) = {added}; ";
                if (!linesAllowBinding || !added)
                {
                    why += "binding not attempted — Revit already refused the category.";
                }
                else
                {
                    try
                    {
                        // widenExisting is false, so a same-named parameter bound elsewhere is
                        // left as it is and reported.
                        roomNameCreated = BindOne(doc, group, RoomNameParameterName, RoomNameGuid,
                            "Melnetro: the room this baseline belongs to (association spike).",
                            BuiltInCategory.OST_Lines, false, out var roomNameWhy);
                        why += $"ParameterBindings.Insert = {roomNameCreated}" +
                            (roomNameCreated ? "." : " (" + roomNameWhy + ").");
                    }
                    catch (Exception ex) { why += "ParameterBindings.Insert threw: " + ex.Message + "."; }
                }
            }
        }
        catch (Exception ex)
        {
            // Only this path emits a warning; the accumulated text from earlier steps is included.
            why += "shared-parameter setup failed: " + ex.Message;
            System.Diagnostics.Trace.TraceWarning("[MelnetroAssociation] " + why);
        }
        finally
        {
            // In finally, so the original path is restored even when binding throws.
            app.SharedParametersFilename = original;
            // Delete failures are swallowed, so the temp file may be left behind.
            try { File.Delete(tempPath); } catch { }
        }

        // The Lines binding wins: both bound gives line-param, Rooms only gives room-param,
        // neither gives sidecar-only.
        var mechanism = roomNameCreated ? MechanismLineParam : baselinesCreated ? MechanismRoomParam : MechanismSidecarOnly;
        System.Diagnostics.Trace.TraceInformation(
            $"[MelnetroAssociation] mechanism={mechanism}, " +
            $"linesAllowBinding={linesAllowBinding}. {why}");

        // Trim drops the trailing space that the Rooms messages end with.
        return new Dralelor.RevitPlugin.Models.MelnetroAssociationVerdict(
            mechanism, linesAllowBinding, why.Trim());
    }

    /// <summary>
    /// Writes a room's baseline list into <see cref="BaselinesParameterName"/>. Creates nothing;
    /// the parameter arrives with <see cref="EnsureBindings"/>.
    /// </summary>
    public static bool WriteRoomBaselines(Element room, IEnumerable<BaselineRef> baselines)
    {
        // Missing or read-only means EnsureBindings has not bound Rooms here; the call then
        // returns false without writing.
        var p = room.LookupParameter(BaselinesParameterName);
        if (p is null || p.IsReadOnly) return false;
        // Set replaces the whole stored list rather than appending to it.
        return p.Set(FormatBaselineList(baselines));
    }

    private static bool BindOne(
        Document doc, DefinitionGroup group,
        string name, Guid guid, string description,
        BuiltInCategory category, bool widenExisting,
        out string why)
    {
        why = "";
        var cat = doc.Settings.Categories[category];
        if (cat is null) { why = $"category {category} is not exposed by this document"; return false; }

        var bindings = doc.ParameterBindings;
        // Existing bindings are matched by definition name, not by GUID, so any same-named
        // parameter counts.
        var it = bindings.ForwardIterator();
        while (it.MoveNext())
        {
            if (it.Key.Name != name) continue;
            if (it.Current is InstanceBinding ib)
            {
                // Already covering the category counts as success with no change.
                if (ib.Categories.Contains(cat)) { why = "already bound"; return true; }
                if (!widenExisting) { why = "'" + name + "' already exists in this document bound to other categories; left untouched rather than re-binding a parameter this plugin does not own"; return false; }
                var set = new CategorySet();
                // Existing categories are copied because ReInsert replaces the whole binding;
                // skipping this would unbind the other categories.
                foreach (Category existing in ib.Categories) set.Insert(existing);
                if (!set.Insert(cat)) { why = "CategorySet refused the category"; return false; }
                var ok = bindings.ReInsert(it.Key, doc.Application.Create.NewInstanceBinding(set), GroupTypeId.IdentityData);
                if (!ok) why = "ReInsert returned false";
                return ok;
            }
        }

        // Reached when no instance binding carries this name; a same-named binding of another kind
        // is skipped and a new definition is created.
        var fresh = new CategorySet();
        if (!fresh.Insert(cat)) { why = "CategorySet refused the category"; return false; }
        var def = new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text)
        {
            GUID = guid, Description = description, UserModifiable = false, Visible = true,
        };
        // The definition is created in the temporary file's group, then bound to the document with
        // a single-category instance binding.
        var definition = group.Definitions.Create(def);
        var binding = doc.Application.Create.NewInstanceBinding(fresh);
        var inserted = bindings.Insert(definition, binding, GroupTypeId.IdentityData);
        if (!inserted) why = "ParameterBindings.Insert returned false";
        return inserted;
    }
}
