using System.Runtime.InteropServices;

namespace b
{
  internal static class Progress
  {
    internal enum State
    {
      Idle,
      Started,
      Completed
    }
  }

  /// <summary>
  /// The loader's record. Its first four bytes are the message slot.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct LanguageSupport
  {
  }

  internal static class ThisModule
  {
  }
}

namespace a
{
  [StructLayout(LayoutKind.Sequential, Size = 10)]
  internal struct ShortCharBuffer
  {
  }

  [StructLayout(LayoutKind.Sequential, Size = 255)]
  internal struct LongCharBuffer
  {
  }
}

/// <summary>
/// Four bytes that hold a GCHandle as an int.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NativeHandleSlot
{
}

/// <summary>
/// 264 colours, then the two brushes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 266 * 4)]
internal struct COLOROBJECT
{
}

internal struct PARMAKIZI
{
}

internal struct USERCLASS
{
}

internal enum __enative_startup_state
{
  __uninitialized,
  __initializing,
  __initialized
}
