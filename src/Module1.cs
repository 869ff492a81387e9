/*
 * Runs the managed side of a mixed-mode module's load and unload, plus a few helpers for a Win32
 * window program. RunNativeEntry adds one to LoadCount and stores a stage message in a GCHandle
 * kept inside the caller's support block. If loading fails, FinalizeAfterFailure removes that
 * count before the stored message is logged; OnAppDomainUnload removes it once per domain, guarded
 * by ExitHookFired. A shared lock object is reference-counted through InitCount by
 * EnsureManagedHandle and ReleaseInitCount, and both _initatexit methods build 32-entry exit lists
 * only once that object exists. The remaining members fill a colour table, run a countdown thread,
 * answer a dialog and free native buffers.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
  /// <summary>
  /// Set to 1 by the first OnAppDomainUnload through Interlocked.Exchange, so later unload events
  /// skip the exit work until ResetExitHookFired puts it back to 0.
  /// </summary>
  [FixedAddressValueType] internal static int ExitHookFired;
  /// <summary>
  /// Each of the four load-state fields tracks one stage, and its Reset method below sets it back
  /// to Idle.
  /// </summary>
  [FixedAddressValueType] internal static b.Progress.State DefaultAppDomainLoadState;
  [FixedAddressValueType] internal static bool IsInitialized;
  [FixedAddressValueType] internal static b.Progress.State NativeLoadState;
  /// <summary>
  /// While this is 0, OnAppDomainUnload does nothing at all; ResetExitHookRegistered clears it.
  /// </summary>
  [FixedAddressValueType] internal static int ExitHookRegistered;
  [FixedAddressValueType] internal static b.Progress.State PerProcessLoadState;
  [FixedAddressValueType] internal static b.Progress.State PerAppDomainLoadState;
  /// <summary>
  /// Capacity of the per-domain exit list, set to 32 by _initatexit_app_domain together with the
  /// two pointers below.
  /// </summary>
  [FixedAddressValueType] internal static uint __exit_list_size_app_domain;
  /// <summary>
  /// Encoded start of the per-domain exit list; begin equal to end means the list holds no entries.
  /// </summary>
  [FixedAddressValueType] internal static unsafe void** __onexitbegin_app_domain;
  [FixedAddressValueType] internal static unsafe void** __onexitend_app_domain;
  /// <summary>
  /// Raw value of a GCHandle to the shared lock object, or null when none exists; GetManagedHandle
  /// turns it back into a GCHandle.
  /// </summary>
  [FixedAddressValueType] internal static unsafe void* ManagedHandle;
  /// <summary>
  /// Number of EnsureManagedHandle calls not yet matched by ReleaseInitCount; the lock object's
  /// handle is freed when this returns to 0.
  /// </summary>
  [FixedAddressValueType] internal static int InitCount;

  /// <summary>
  /// FillColorTable copies these 264 packed integers into the caller's table unchanged, in this
  /// order, and builds its two brushes from entries 12 and 60.
  /// </summary>
  private static readonly int[] ColorTableValues =
  {
    16775408, 3548899, 49151, 13395609, 14150650, 13959039, 6004859, 16777200,
    14480880, 12903679, 2042688, 909514, 0, 13495295, 39423, 16711680,
    14822282, 11965696, 4368053, 65382, 14608392, 13435085, 3309517, 2763429,
    8576240, 2097296, 8894686, 21964, 5338335, 2372490, 10526303, 7046776,
    3808964, 1573014, 2200045, 13745837, 11526572, 6500830, 10976000, 12472874,
    65407, 1993170, 16251, 11224832, 3371960, 5275647, 6155515, 15570276,
    14481633, 13696511, 3937500, 16776960, 9109504, 2179941, 8275208, 6318488,
    4545485, 9145088, 755384, 5526612, 2894892, 3947580, 2581624, 6422577,
    7059389, 9109643, 3303509, 3107669, 36095, 13382297, 3981315, 8410343,
    139, 8034025, 1639254, 9419919, 9125192, 5197615, 4551191, 5341585,
    1222911, 11393978, 6049484, 13749760, 13828244, 9639167, 16760576, 12410901,
    6908265, 16748574, 7915600, 6684825, 4356431, 2237106, 8576228, 15792890,
    2263842, 8421504, 10551540, 14474460, 15789030, 1022948, 16775416, 55295,
    2139610, 8289918, 4544838, 12245706, 32768, 3145645, 16741343, 15794160,
    11823615, 6053069, 8519755, 10956544, 20479, 15794175, 7055360, 9234160,
    16443110, 16118015, 64636, 1108477, 13499135, 15128749, 9221330, 8421616,
    16777184, 13826810, 11053224, 9498256, 16744703, 12695295, 8421631, 8036607,
    11186720, 16436871, 10061943, 14599344, 14745599, 13148872, 65280, 3342130,
    15134970, 16711935, 5364235, 128, 16756960, 11193702, 13434880, 13850042,
    14381203, 7451452, 15624315, 10156544, 13422920, 8721863, 7346457, 16449525,
    14804223, 11920639, 12639424, 1967041, 11394989, 9271961, 5823487, 11394812,
    8388608, 2258892, 3913167, 15136253, 32896, 2330219, 42495, 17919,
    14053594, 5535384, 3489967, 11513309, 15715755, 11200750, 10025880, 15041785,
    6710937, 14539514, 11255258, 15658671, 9662683, 14020607, 7855479, 14471679,
    11855359, 10079487, 12180223, 11395066, 3269329, 16764108, 16711782, 4163021,
    7305473, 13353215, 6724095, 14524637, 15130800, 5452032, 10062028, 1603071,
    8388736, 1198707, 255, 10682313, 13421568, 9408444, 14772545, 1787520,
    934327, 1262987, 3196148, 7504122, 6333684, 655506, 6759688, 9471,
    55551, 5737262, 15660543, 47871, 1327728, 2970272, 12632256, 15453831,
    13458026, 9470064, 16448255, 8388352, 11829830, 9353132, 8296636, 52479,
    8421376, 12644560, 22477, 5993186, 14204888, 4678655, 13688896, 9374226,
    19967, 4794112, 4934475, 15631086, 10031513, 7176768, 11788030, 16777215,
    16119285, 14459081, 65535, 3329434, 11518699, 11986419, 11854318, 12309985
  };
  
  /// <summary>
  /// Declarations marked MethodImplOptions.Unmanaged without DllImport are implemented in native
  /// code. The DllImport ones bind to native exports, with SetLastError so that
  /// Marshal.GetLastWin32Error reports their failures.
  /// </summary>
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern uint _wWinMainCRTStartup();
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void* _getFiberPtrId();
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern void _amsg_exit(int p0);
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern void __security_init_cookie();
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern void LogFailure(string p0);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern void ShutdownNative();
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern void terminate();
  /// <summary>
  /// ThisCall declarations take the object as their first pointer argument, as native member
  /// functions do, and return the object pointer where the native member does.
  /// </summary>
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe StandardLibrary.StringObject* AssignString(StandardLibrary.StringObject* p0, StandardLibrary.StringObject* p1);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void ReleaseString(StandardLibrary.StringObject* p0);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void* @new(uint p0);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void FreeMemory(void* p0);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe StandardLibrary.exception* AssignException(StandardLibrary.exception* p0, StandardLibrary.exception* p1);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void DestroyException(StandardLibrary.exception* p0);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void* _encoded_null();
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe sbyte* GetExceptionMessage(StandardLibrary.exception* p0);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int GetSqlErrorCode(sql.SQLException* p0);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int wcsncpy_s(char* p0, uint p1, char* p2, uint p3);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern void _invalid_parameter_noinfo();
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe uint GetDlgItemTextA(HWND__* p0, int p1, sbyte* p2, int p3);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe uint GetDlgItemInt(HWND__* p0, int p1, int* p2, int p3);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int SetWindowPos(HWND__* p0, HWND__* p1, int p2, int p3, int p4, int p5, uint p6);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int SetDlgItemTextA(HWND__* p0, int p1, sbyte* p2);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe HWND__* GetDlgItem(HWND__* p0, int p1);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int Rectangle(HDC__* p0, int p1, int p2, int p3, int p4);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe HPEN__* CreatePen(int p0, int p1, uint p2);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int TextOutA(HDC__* p0, int p1, int p2, sbyte* p3, int p4);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void* SelectObject(HDC__* p0, void* p1);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe uint SetBkColor(HDC__* p0, uint p1);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe uint SetTextColor(HDC__* p0, uint p1);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe HICON__* LoadCursorW(HINSTANCE__* p0, char* p1);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe HICON__* LoadIconW(HINSTANCE__* p0, char* p1);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int TranslateAcceleratorW(HWND__* p0, HACCEL__* p1, tagMSG* p2);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe HACCEL__* LoadAcceleratorsW(HINSTANCE__* p0, char* p1);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int LoadStringW(HINSTANCE__* p0, uint p1, char* p2, int p3);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern void exit(int p0);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int MessageBoxW(HWND__* p0, char* p1, char* p2, uint p3);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int RegSetValueExA(HKEY__* p0, sbyte* p1, uint p2, uint p3, byte* p4, uint p5);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int RegCreateKeyExA(HKEY__* p0, sbyte* p1, uint p2, sbyte* p3, uint p4, uint p5, _SECURITY_ATTRIBUTES* p6, HKEY__** p7, uint* p8);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int RegQueryValueExA(HKEY__* p0, sbyte* p1, uint* p2, uint* p3, byte* p4, uint* p5);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int RegOpenKeyExA(HKEY__* p0, sbyte* p1, uint p2, uint p3, HKEY__** p4);
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void* AllocateMemory(uint p0);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe uint GetWindowsDirectoryW(char* p0, uint p1);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe StandardLibrary.StringObject* AppendCString(StandardLibrary.StringObject* p0, sbyte* p1);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int MessageBoxA(HWND__* p0, sbyte* p1, sbyte* p2, uint p3);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe sql.Driver* get_driver_instance();
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe StandardLibrary.exception* CopyException(StandardLibrary.exception* p0);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe StandardLibrary.StringObject* AssignCString(StandardLibrary.StringObject* p0, sbyte* p1);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe StandardLibrary.exception* ConstructException(StandardLibrary.exception* p0, sbyte** p1);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern int __CxxQueryExceptionSize();
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int __CxxDetectRethrow(void* p0);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int _vswprintf(char* p0, char* p1, sbyte* p2);
  [DllImport("", CallingConvention=CallingConvention.Cdecl, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int wcscpy_s(char* p0, uint p1, char* p2);
  [DllImport("", CallingConvention=CallingConvention.ThisCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe StandardLibrary.StringObject* ConstructString(StandardLibrary.StringObject* p0);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe HFONT__* CreateFontW(int p0, int p1, int p2, int p3, int p4, uint p5, uint p6, uint p7, uint p8, uint p9, uint p10, uint p11, uint p12, char* p13);
  [DllImport("", CallingConvention=CallingConvention.StdCall, EntryPoint="", SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void* GetStockObject(int p0);
  

  /// <summary>
  /// U1 marshals the result as a single byte for native callers. The result is true when the
  /// DllMain reason is still uint.MaxValue, when the vcclrit reason has been set, or when the
  /// DllMain reason is neither 0 nor 1.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsNativeDllMainPending()
  {
    // Example: a DllMain reason of 1 with a vcclrit reason of uint.MaxValue gives false, while a
    // DllMain reason of 2 gives true.
    return __native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue || (__native_dllmain_reason != 1U && __native_dllmain_reason != 0U);
  }

  /// <summary>
  /// Ignores cookie and returns 0; the KeepAlive call only keeps a boxed constant reachable.
  /// </summary>
  internal static unsafe int DllCookieStub(void* cookie)
  {
    GC.KeepAlive(int.MaxValue);
    return 0;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool DefaultAppDomainNeedsInitialization()
  {
    // True when per-process work exists but has not run, or when native work exists, has not run
    // and native startup is still __uninitialized.
    return HasPerProcess() && !IsPerProcessInitialized || HasNative() && !IsNativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized;
  }

  /// <summary>
  /// Each Reset method below writes one field back to its starting value of 0, false or Idle,
  /// without any locking.
  /// </summary>
  internal static void ResetExitHookRegistered()
  {
    ExitHookRegistered = 0;
  }

  internal static void ResetExitHookFired()
  {
    ExitHookFired = 0;
  }

  internal static void ResetIsInitialized()
  {
    IsInitialized = false;
  }

  internal static void ResetPerProcessLoadState()
  {
    PerProcessLoadState = b.Progress.State.Idle;
  }

  internal static void ResetNativeLoadState()
  {
    NativeLoadState = b.Progress.State.Idle;
  }

  internal static void ResetPerAppDomainLoadState()
  {
    PerAppDomainLoadState = b.Progress.State.Idle;
  }

  internal static void ResetDefaultAppDomainLoadState()
  {
    DefaultAppDomainLoadState = b.Progress.State.Idle;
  }

  internal static unsafe void InitializeDefaultAppDomain(b.LanguageSupport* support)
  {
    // The stage message is stored first, so anything that reads the slot with GetHandleMessage
    // after a failure in RunInDefaultAppDomain gets this text. support must already hold a handle
    // from AllocateHandle.
    SetHandleMessage((NativeHandleSlot*) support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
    RunInDefaultAppDomain();
  }

  [DebuggerStepThrough]
  internal static unsafe void RegisterUnloadEvents(b.LanguageSupport* support)
  {
    // Same order as above: record the stage message, then subscribe OnAppDomainUnload through
    // RegisterUnloadHandler.
    SetHandleMessage((NativeHandleSlot*) support, "The C++ module failed to load during registration for the unload events.\n");
    RegisterUnloadHandler(OnAppDomainUnload);
  }

  internal static void InvokeAppExitCallback()
  {
    _app_exit_callback();
  }

  /// <summary>
  /// Runs the exit callbacks, then clears the initialized flags; cookie is unused and the result is
  /// 0.
  /// </summary>
  internal static unsafe int RunExitCallbacks(void* cookie)
  {
    _exit_callback();
    IsPerProcessInitialized = false;
    // _cexit runs only when OwnsNativeStartup is set, and the startup state goes back to
    // __uninitialized so that a later load can start native startup again.
    if (OwnsNativeStartup)
    {
      _cexit();
      __native_startup_state = __enative_startup_state.__uninitialized;
      OwnsNativeStartup = false;
    }

    IsNativeInitialized = false;
    return 0;
  }

  /// <summary>
  /// PrePrepareMethod asks the runtime to prepare this method in advance, and the contract states
  /// it will not corrupt state. This matters because it runs from an unload event.
  /// </summary>
  [PrePrepareMethod, ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  internal static void OnAppDomainUnload(object @this, EventArgs e)
  {
    // Interlocked.Exchange returns 0 only to the first caller, so the body runs at most once until
    // ExitHookFired is reset, even if unload events race.
    if (ExitHookRegistered != 0 && Interlocked.Exchange(ref ExitHookFired, 1) == 0)
    {
      // The counter is decremented before the callback runs. Only the caller that takes it to zero
      // goes on to run UninitializeProcess, once the callback has finished.
      bool lastLoad = Interlocked.Decrement(ref LoadCount) == 0;
      _app_exit_callback();
      if (lastLoad)
        UninitializeProcess();
    }
  }

  /// <summary>
  /// Removes the count added by RunNativeEntry after a failed load. An exception raised while doing
  /// so is handed to ChainExceptions together with the original instead of escaping. The second
  /// catch covers thrown objects that are not Exception, and innerException is null when the
  /// original failure was such an object.
  /// </summary>
  [DebuggerStepThrough]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  internal static unsafe void FinalizeAfterFailure(b.LanguageSupport* support, Exception innerException)
  {
    try
    {
      // This undoes the increment made in RunNativeEntry. UninitializeProcess runs only when this was the last
      // count.
      bool lastLoad = Interlocked.Decrement(ref LoadCount) == 0;
      InvokeAppExitCallback();
      if (lastLoad)
        UninitializeProcess();
    }
    catch (Exception ex)
    {
      ChainExceptions(innerException, ex);
    }
    catch
    {
      ChainExceptions(innerException, null);
    }
  }

  /// <summary>
  /// Loads the module inside a constrained region and turns any failure into a logged message
  /// rather than an exception leaving this method.
  /// </summary>
  [DebuggerStepThrough]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  internal static unsafe void RunNativeEntry(b.LanguageSupport* support)
  {
    // Tells the handlers whether LoadCount was raised, so a failure before the increment does not
    // lead to a decrement.
    bool counted = false;
    RuntimeHelpers.PrepareConstrainedRegions();
    try
    {
      SetHandleMessage((NativeHandleSlot*) support, "The C++ module failed to load.\n");
      RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
      }
      finally
      {
        // Doing the increment in a finally block keeps it and the flag assignment together, so a
        // thread abort cannot land between them.
        Interlocked.Increment(ref LoadCount);
        counted = true;
      }

      // If LoadModule throws, the handlers below log whatever message the slot then holds: the one
      // set above, unless a later stage stored its own.
      LoadModule(support);
    }
    catch (Exception ex)
    {
      // FinalizeAfterFailure runs before the log call, so the count is already undone when the
      // message is written.
      if (counted)
        FinalizeAfterFailure(support, ex);
      LogFailureWithException(GetHandleMessage((NativeHandleSlot*) support), ex);
    }
    catch
    {
      if (counted)
        FinalizeAfterFailure(support, null);
      LogFailureWithException(GetHandleMessage((NativeHandleSlot*) support), null);
    }
  }

  /// <summary>
  /// Gives support a fresh GCHandle whose target starts as null. This must come before
  /// SetHandleMessage or GetHandleMessage on the same block, and FreeHandle ends its use.
  /// </summary>
  internal static unsafe b.LanguageSupport* AllocateHandle(b.LanguageSupport* support)
  {
    AllocGCHandleInto((NativeHandleSlot*) support);
    return support;
  }

  internal static unsafe void FreeHandle(b.LanguageSupport* support)
  {
    FreeGCHandleAt((NativeHandleSlot*) support);
  }

  [DebuggerStepThrough]
  internal static unsafe NativeHandleSlot* AllocGCHandleInto(NativeHandleSlot* slot)
  {
    *(int*) slot = (int) GCHandle.ToIntPtr(GCHandle.Alloc(null));
    return slot;
  }

  [DebuggerStepThrough]
  internal static unsafe void FreeGCHandleAt(NativeHandleSlot* slot)
  {
    // Frees the handle stored in the slot, then writes 0 so the slot no longer holds that value.
    GCHandle.FromIntPtr(new IntPtr(*(int*) slot)).Free();
    *(int*) slot = 0;
  }

  [DebuggerStepThrough]
  internal static unsafe NativeHandleSlot* SetHandleMessage(NativeHandleSlot* slot, string message)
  {
    // Setting Target keeps the same handle, so the value in the slot stays valid and only the
    // string it refers to changes.
    GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*) slot));
    handle.Target = message;
    return slot;
  }

  internal static unsafe string GetHandleMessage(NativeHandleSlot* slot)
  {
    // Returns null until SetHandleMessage has stored a string.
    return (string) GCHandle.FromIntPtr(new IntPtr(*(int*) slot)).Target;
  }

  internal static unsafe sbyte* GetLogicErrorMessage(StandardLibrary.logic_error* error)
  {
    // The message string object starts 12 bytes into the logic_error, and GetCString reads its
    // characters from there.
    return GetCString((StandardLibrary.StringObject*) ((byte*) error + 12));
  }

  [DebuggerStepThrough]
  internal static unsafe ValueType GetManagedHandle()
  {
    // Returns the GCHandle boxed as a ValueType, or null when ManagedHandle is null, so callers
    // must test for null before unboxing.
    if (ManagedHandle != null)
      return GCHandle.FromIntPtr(new IntPtr(ManagedHandle));
    return null;
  }

  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool HasManagedHandle()
  {
    // True whenever GetLockObject yields an object.
    return GetLockObject() != null;
  }

  [DebuggerStepThrough]
  internal static unsafe void EnsureManagedHandle()
  {
    if (!HasManagedHandle())
    {
      object o = new object();
      // ManagedHandle is cleared before AllocateManagedHandle runs, so a leftover value is never reused.
      ManagedHandle = (void*) 0;
      AllocateManagedHandle(o);
      // The count restarts from 0 for a new object, so the increment below leaves it at 1 after
      // the first call. Example: three calls give 3, and three ReleaseInitCount calls bring it
      // back to 0 and free the handle.
      InitCount = 0;
    }

    InitCount = InitCount + 1;
  }

  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool TryEnterHandleLock()
  {
    bool entered = false;
    // Takes no lock and returns false when no lock object exists, so ExitHandleLock should be
    // called only after this has returned true.
    if (HasManagedHandle())
    {
      Monitor.Enter(GetLockObject());
      entered = true;
    }

    return entered;
  }

  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool ExitHandleLock()
  {
    bool exited = false;
    // Releases the monitor on the same object TryEnterHandleLock entered, and returns false
    // without releasing anything when no object exists.
    if (HasManagedHandle())
    {
      Monitor.Exit(GetLockObject());
      exited = true;
    }

    return exited;
  }

  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool EnsureAndCheckHandle()
  {
    // Creates the object or adds one to InitCount, then reports whether an object is now present;
    // each call needs a matching ReleaseInitCount.
    EnsureManagedHandle();
    return HasManagedHandle();
  }

  [DebuggerStepThrough]
  internal static void ReleaseInitCount()
  {
    // This pairs with EnsureManagedHandle. FreeManagedHandle runs only when the last user releases the count.
    InitCount = InitCount - 1;
    // Example: with InitCount at 2, one release leaves 1 and returns; the next leaves 0 and frees
    // the handle.
    if (InitCount != 0)
      return;
    FreeManagedHandle();
  }

  [DebuggerStepThrough]
  internal static unsafe int _initatexit_m()
  {
    // Returns 1 when the list was built, and 0 when no lock object could be had, in which case the
    // list pointers are left as they were.
    int result = 0;
    if (EnsureAndCheckHandle())
    {
      // 128 bytes hold 32 four-byte entries, matching __exit_list_size = 32. The pointer is kept encoded, and
      // begin equal to end means the list is empty.
      IntPtr block = Marshal.AllocHGlobal(128);
      __onexitbegin_m = (void**) _encode_pointer(block.ToPointer());
      __onexitend_m = __onexitbegin_m;
      __exit_list_size = 32U;
      result = 1;
    }

    return result;
  }

  [DebuggerStepThrough]
  internal static unsafe int _initatexit_app_domain()
  {
    // Unlike _initatexit_m, this returns 1 whether or not the list was created.
    if (EnsureAndCheckHandle())
    {
      // Same layout as _initatexit_m: 128 bytes for 32 entries, stored encoded in the per-domain
      // fields with begin equal to end.
      IntPtr block = Marshal.AllocHGlobal(128);
      __onexitbegin_app_domain = (void**) _encode_pointer(block.ToPointer());
      __onexitend_app_domain = __onexitbegin_app_domain;
      __exit_list_size_app_domain = 32U;
    }

    return 1;
  }

  [DebuggerStepThrough]
  internal static ModuleHandle GetThisModuleHandle()
  {
    // The module that holds b.ThisModule supplies the handle that ResolveMethodPointer resolves
    // tokens against.
    return typeof (b.ThisModule).Module.ModuleHandle;
  }

  [DebuggerStepThrough]
  internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
  {
    // The pointer argument is never called. Its value is read as a metadata method token, resolved
    // in this module, and the method's native entry point is returned in its place.
    RuntimeMethodHandle methodHandle = GetThisModuleHandle().ResolveMethodHandle((int) (void*) methodToken);
    IntPtr functionPointer = methodHandle.GetFunctionPointer();
    return (delegate*<void*>) functionPointer.ToPointer();
  }

  internal static unsafe void FillColorTable(COLOROBJECT* table)
  {
    // table is treated as an int array and needs room for 266 entries: 264 colours followed by two
    // brush slots.
    int* slots = (int*) table;
    for (int i = 0; i < ColorTableValues.Length; i++)
      slots[i] = ColorTableValues[i];
    // Slots 264 and 265 lie past the 264 copied colours.
    // The two brushes are GDI objects made from entries 12 and 60, and they live in the table
    // until something passes them to DeleteObject.
    slots[264] = (int) CreateSolidBrush((uint) slots[12]);
    slots[265] = (int) CreateSolidBrush((uint) slots[60]);
  }

  /// <summary>
  /// Has no body; calling it has no effect.
  /// </summary>
  internal static void RunEmptyHook()
  {
  }

  internal static unsafe uint Thread_GERI_SAYIM(void* lpParam)
  {
    // Reads the start value once. Each pass writes the current count back before notifying the
    // window, so the window can read that value while handling message 1109.
    int count = T_Geri_Sayim;
    do
    {
      T_Geri_Sayim = count;
      // SendMessageW waits until WINDOW has handled the message, so each pass takes the window's
      // handling time plus the 999 ms sleep.
      SendMessageW(WINDOW, 1109U, 0U, 0);
      Sleep(999U);
      // Example: a start value of 3 notifies with counts 3, 2, 1 and 0, which is four passes.
      // T_Geri_Sayim is left at 0, because -1 is never written back. A negative start still runs
      // one pass with that value.
      count = count - 1;
    }
    while (count >= 0);

    // Once the countdown ends, YENIDEN_BAGLANTI_DENEMESI is cleared and 1109 is sent once more, so
    // the window sees the cleared flag. Message 1141 follows a further pause. The thread's exit
    // code is 1.
    YENIDEN_BAGLANTI_DENEMESI = false;
    SendMessageW(WINDOW, 1109U, 0U, 0);
    Sleep(999U);
    SendMessageW(WINDOW, 1141U, 0U, 0);
    return 1U;
  }

  /// <summary>
  /// Dialog procedure: returns 1 for messages it handles and 0 for the rest, so the dialog manager
  /// applies its default handling to those.
  /// </summary>
  internal static unsafe int About(HWND__* hDlg, uint message, uint wParam, int lParam)
  {
    int result;
    switch (message)
    {
      // Returning 1 lets the system give focus to the default control.
      case WM_INITDIALOG:
        result = 1;
        break;
      // The control id is the low word of wParam.
      case WM_COMMAND:
        // Ids 1 and 2 are IDOK and IDCANCEL in the Win32 headers. Either one closes the dialog,
        // and the id is passed on as the dialog's result.
        ushort command = (ushort) wParam;
        if (command == 1 || command == 2)
        {
          EndDialog(hDlg, command);
          result = 1;
          break;
        }
        result = 0;
        break;
      default:
        result = 0;
        break;
    }
    
    return result;
  }

  internal static unsafe void FreeHeapBlock(StandardLibrary.ByteBuffer* buffer)
  {
    // Frees the block whose pointer sits in the buffer's first field. The buffer itself is not
    // freed, and that field is not cleared.
    delete(*(void**)buffer);
  }

  internal static unsafe void FreeWideHeapBlock(StandardLibrary.WideBuffer* buffer)
  {
    // Same as FreeHeapBlock, applied to the wide-character buffer.
    delete(*(void**)buffer);
  }

  internal static unsafe void FreeParmakiziArray(StandardLibrary.PointerLessComparer* comparer, PARMAKIZI* _Ptr, uint count)
  {
    // Frees the array with delete; comparer and count are not used.
    delete(_Ptr);
  }

  internal static unsafe void FreeUserClassArray(StandardLibrary.PointerOrderComparer* comparer, USERCLASS* _Ptr, uint count)
  {
    // Frees the array with delete; comparer and count are not used.
    delete(_Ptr);
  }

  internal static unsafe int CopyShortString(a.ShortCharBuffer* _Dest, sbyte* _Source)
  {
    // strcpy_s with a 10-byte bound fits at most 9 characters plus the terminator. It returns 0 on
    // success, and a nonzero error code instead of writing past the buffer when the source is
    // longer or null.
    return strcpy_s((sbyte*) _Dest, 10U, _Source);
  }

  internal static unsafe int CopyLongString(a.LongCharBuffer* _Dest, sbyte* _Source)
  {
    // Same as CopyShortString with a 255-byte bound, so at most 254 characters plus the terminator
    // fit.
    return strcpy_s((sbyte*) _Dest, 255U, _Source);
  }

  /// <summary>
  /// Takes two pointers and does nothing, so neither block is released.
  /// </summary>
  internal static unsafe void delete(void* pointer, void* place)
  {
  }
}
