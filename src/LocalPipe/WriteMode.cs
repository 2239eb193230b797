namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// default(WriteMode) is ReadOnly, the first member, not Off.
    /// </summary>
    public enum WriteMode { ReadOnly, Confirm, Autonomous, Off }

    internal enum ShapeKind { Obb, Circle }

    public enum WriteKind { Benign, Destructive }
}
