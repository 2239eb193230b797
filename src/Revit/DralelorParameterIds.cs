using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dralelor.RevitPlugin.Revit;

// The identity parameters and their GUIDs. Names are compared ordinally.
public static class DralelorParameterIds
{
    /// <summary>
    /// Each name maps to exactly one fixed GUID. Lookups must match case and spacing exactly, so
    /// "Dralelor - Origin" is not found.
    /// </summary>
    static readonly Dictionary<string, Guid> ByName = new(StringComparer.Ordinal)
    {
        ["DRALELOR - Sync ID"] = new Guid("7E4B8F2A-1C3D-4E5F-9A6B-8C7D0E1F2A3B"),
        ["DRALELOR - Origin"] = new Guid("F3C8D2E1-4B5A-4789-9F0C-2D3E4F5A6B7C"),
        ["DRALELOR - Type Mark"] = new Guid("8F3A1D7C-2B49-4E6A-9C15-7D0E4F2A6B83"),
        ["DRALELOR - Host Sync ID"] = new Guid("5C9E2A41-7F36-4B8D-A0E2-3D1F6C84B927"),
        ["DRALELOR - Plan Fingerprint"] = new Guid("B4E7C93A-6D21-4F58-8A0E-1C5B9F32D7A6"),
        ["DRALELOR - Audit Entry"] = new Guid("7A3E91C5-4D28-4B6F-8E07-2C19F5A0D64B"),
        ["DRALELOR - Owner Ref"] = new Guid("E9DC9A20-199E-461B-8959-BF0D47EE617B"),
    };

    public static IReadOnlyCollection<string> Names => ByName.Keys;

    /// <summary>
    /// An unknown name returns false, and guid then carries no meaning.
    /// </summary>
    public static bool TryGetGuid(string name, out Guid guid) => ByName.TryGetValue(name, out guid);
}
