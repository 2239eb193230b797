namespace Dralelor.RevitPlugin.Revit
{
    public enum LoadFailureScope
    {
        /// <summary>
        /// None is value 0 and the default for an unset scope.
        /// </summary>
        None,
        Bundle,
        Document,
    }
}
