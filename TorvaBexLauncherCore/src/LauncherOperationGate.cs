/*
 * Lets one operation run at a time: TryEnter atomically flips a flag from 0 to 1 and hands back a
 * lease whose disposal clears it. Other callers get false until then.
 */
namespace TorvaBex.Launcher.Core;

public sealed class LauncherOperationGate
{
    private int _active;

    public bool IsActive => Volatile.Read(ref _active) != 0;

    public bool TryEnter(out IDisposable? lease)
    {
        if (Interlocked.CompareExchange(ref _active, 1, 0) != 0)
        {
            lease = null;
            return false;
        }

        lease = new Lease(this);
        return true;
    }

    private sealed class Lease : IDisposable
    {
        private LauncherOperationGate? _owner;

        public Lease(LauncherOperationGate owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // The exchange makes release happen once, so a repeated Dispose cannot free a gate
            // that another caller has since entered.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null)
            {
                Volatile.Write(ref owner._active, 0);
            }
        }
    }
}
