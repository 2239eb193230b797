namespace Dralelor.RevitPlugin.Support;

// Holds at most one action between Arm and its firing. Firing and cancelling
// both take the action out of the slot atomically, so whoever removes it is
// the only one that acts on it.
internal sealed class OneShot
{
    Action<string>? _action;

    public bool IsArmed => Volatile.Read(ref _action) is not null;

    /// <summary>
    /// Arming over an armed slot replaces the earlier action, which then never runs.
    /// </summary>
    public void Arm(Action<string> action) => Volatile.Write(ref _action, action);

    public bool TryCancel() => Interlocked.Exchange(ref _action, null) is not null;

    public bool TryFire(string trigger)
    {
        Action<string>? action = Interlocked.Exchange(ref _action, null);

        if (action is null)
            return false;

        // The slot is already empty here, so the action may re-arm. An exception from it
        // propagates to the caller.
        action(trigger);
        return true;
    }
}
