// Stand-in for the native loader's binding of imports: the recovered import lines name no library
// and no entry point, so this attribute takes their place inside Module1 and records nothing. The
// imports stay unbound; those that the program calls are given in the other files of stubs/.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
  [AttributeUsage(AttributeTargets.Method)]
  internal sealed class DllImportAttribute : Attribute
  {
    public CallingConvention CallingConvention;
    public string EntryPoint;
    public bool SetLastError;

    public DllImportAttribute(string dllName)
    {
    }
  }
}
