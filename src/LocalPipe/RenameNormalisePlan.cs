namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The new name of a sheet rename, checked before anything is written: not blank, and free of the
/// characters Revit refuses in a sheet name (<see cref="SheetIdentityPlan.ForbiddenChars"/>).
/// </summary>
internal static class RenameNormalisePlan
{
    /// <summary>The name, trimmed.</summary>
    /// <exception cref="ArgumentException">A blank name, or one holding a forbidden character.</exception>
    internal static string Normalise(string toName)
    {
        var name = toName.Trim();
        if (name.Length == 0)
            throw new ArgumentException("write_rename_sheets: 'toName' must not be blank.");
        var bad = name.IndexOfAny(SheetIdentityPlan.ForbiddenChars);
        if (bad >= 0)
            throw new ArgumentException(
                $"write_rename_sheets: 'toName' holds '{name[bad]}', which Revit refuses in a sheet name. Nothing was renamed.");
        return name;
    }
}
