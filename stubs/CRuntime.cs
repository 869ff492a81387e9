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

  public static unsafe int strcpy_s(sbyte* destination, uint size, sbyte* source)
  {
    uint length = 0;
    while (source[length] != 0)
      length++;
    if (length >= size)
    {
      destination[0] = 0;
      return ERANGE;
    }

    for (uint i = 0; i <= length; i++)
      destination[i] = source[i];
    return 0;
  }

  public static unsafe void delete(void* pointer)
  {
    Marshal.FreeHGlobal(new IntPtr(pointer));
  }

  public static unsafe void* _encode_pointer(void* pointer)
  {
    return (void*) ((long) pointer ^ PointerKey);
  }

  public static unsafe void* _decode_pointer(void* pointer)
  {
    return (void*) ((long) pointer ^ PointerKey);
  }

  public static void RegisterUnloadHandler(EventHandler handler)
  {
    AppDomain.CurrentDomain.DomainUnload += handler;
    AppDomain.CurrentDomain.ProcessExit += handler;
  }

  public static void LogFailureWithException(string message, Exception innerException)
  {
    throw new Exception(message, innerException);
  }

  public static void ChainExceptions(Exception loadFailure, Exception cleanupFailure)
  {
    throw new AggregateException(Array.FindAll(new[] { loadFailure, cleanupFailure }, e => e != null));
  }

  /// <summary>
  /// Only standard output is flushed here, unlike the C runtime's _cexit, which runs the registered
  /// atexit and _onexit functions and flushes all streams without ending the process.
  /// </summary>
  public static void _cexit()
  {
    Console.Out.Flush();
  }
}
