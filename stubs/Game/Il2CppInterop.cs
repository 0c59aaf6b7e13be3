// Stand-in for Il2CppInterop's runtime: the base of every engine object, giving each its own stable Pointer.
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    static long _next = 0x10000;

    /// <summary>Unique per object and stable for its life (a counter, not an address).</summary>
    public nint Pointer { get; }

    protected Il2CppObjectBase()
    {
        Pointer = (nint)Interlocked.Add(ref _next, 0x10);
    }
}
