// Stand-in for the parts of the C++ standard library that the module names: its string, exception
// and buffer objects as plain structs, and the string's c_str (GetCString).
using System.Runtime.InteropServices;

namespace StandardLibrary
{
  internal unsafe struct StringObject
  {
    internal sbyte* Text;
  }

  internal struct exception
  {
  }

  /// <summary>
  /// The message string sits 12 bytes in, after the exception part.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct logic_error
  {
    [FieldOffset(12)] internal StringObject Message;
  }

  internal unsafe struct ByteBuffer
  {
    internal byte* Data;
  }

  internal unsafe struct WideBuffer
  {
    internal char* Data;
  }

  internal struct PointerLessComparer
  {
  }

  internal struct PointerOrderComparer
  {
  }
}

internal partial class Module1
{
  public static unsafe sbyte* GetCString(StandardLibrary.StringObject* str)
  {
    return str->Text;
  }
}
