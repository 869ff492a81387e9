// Stand-in for the C runtime and its managed start-up support that the module imports: strcpy_s,
// delete, pointer encoding, the unload registration, the load-failure exceptions and _cexit.
using System;
using System.Runtime.InteropServices;

internal struct _EXCEPTION_POINTERS
{
}

internal struct _s__ThrowInfo
{
}

internal partial class Module1
{
  private const int ERANGE = 34;

  private static readonly long PointerKey = new Random().Next() | 1;

  public static unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2)
  {
    uint length = 0;
    while (p2[length] != 0)
      length++;
    if (length >= p1)
    {
      p0[0] = 0;
      return ERANGE;
    }

    for (uint i = 0; i <= length; i++)
      p0[i] = p2[i];
    return 0;
  }

  public static unsafe void delete(void* p0)
  {
    Marshal.FreeHGlobal(new IntPtr(p0));
  }

  public static unsafe void* _encode_pointer(void* p0)
  {
    return (void*) ((long) p0 ^ PointerKey);
  }

  public static unsafe void* _decode_pointer(void* p0)
  {
    return (void*) ((long) p0 ^ PointerKey);
  }

  public static void RegisterUnloadHandler(EventHandler p0)
  {
    AppDomain.CurrentDomain.DomainUnload += p0;
    AppDomain.CurrentDomain.ProcessExit += p0;
  }

  public static void LogFailureWithException(string p0, Exception p1)
  {
    throw new Exception(p0, p1);
  }

  public static void ChainExceptions(Exception p0, Exception p1)
  {
    throw new AggregateException(Array.FindAll(new[] { p0, p1 }, e => e != null));
  }

  public static void _cexit()
  {
    Console.Out.Flush();
  }
}
