// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;

namespace Autodesk.Revit.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }

    public enum TransactionMode
    {
        Manual = 1,
        ReadOnly = 2,
    }
}
