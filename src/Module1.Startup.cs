/*
 * Starts the program and holds its module's load and exit state. Main first runs the module load
 * through a loader record, then fills the colour table, registers a window class, creates one
 * window and starts the countdown from the first argument or 5. It then pumps messages until
 * GetMessageW returns 0. WndProc turns menu ids into the About dialog or closing the window, draws
 * T_Geri_Sayim while YENIDEN_BAGLANTI_DENEMESI is set, and restarts the countdown on message 1141.
 * LoadModule runs its initialisers by metadata token, then up to four stages, each marked Started
 * before and Completed after. Exit functions are kept as encoded pointers in a block that
 * _atexit_m appends to and RunExitList calls backwards and then frees.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
  internal static int T_Geri_Sayim;
  internal static unsafe HWND__* WINDOW;
  internal static bool YENIDEN_BAGLANTI_DENEMESI;

  internal static uint __native_dllmain_reason = uint.MaxValue;
  internal static uint __native_vcclrit_reason = uint.MaxValue;
  internal static __enative_startup_state __native_startup_state;
  internal static bool IsPerProcessInitialized;
  internal static bool IsNativeInitialized;
  internal static bool OwnsNativeStartup;
  internal static int LoadCount;
  /// <summary>
  /// This is the process exit block's capacity in four-byte units, 0 when no block exists; the two
  /// pointers below are held encoded, begin at the block and end one past the last entry.
  /// </summary>
  internal static uint __exit_list_size;
  internal static unsafe void** __onexitbegin_m;
  internal static unsafe void** __onexitend_m;

  [FixedAddressValueType] internal static COLOROBJECT ColorTable;
  internal static int T_Geri_Sayim_Baslangic;

  internal static unsafe int Main(string[] args)
  {
    b.LanguageSupport support;
    AllocateHandle(&support);
    RunNativeEntry(&support);
    FreeHandle(&support);

    InitColorTable();
    InitInstance();
    // With no argument the value is 5, and "0" gives 0; a non-numeric argument makes int.Parse
    // throw before any message is read.
    T_Geri_Sayim_Baslangic = args.Length > 0 ? int.Parse(args[0]) : 5;
    StartCountdown();

    tagMSG msg;
    while (GetMessageW(&msg, null, 0U, 0U) != 0)
    {
      TranslateMessage(&msg);
      DispatchMessageW(&msg);
    }

    // The quit message carries PostQuitMessage's code in wParam, so closing the window through
    // WM_DESTROY exits with 0.
    return (int) msg.wParam;
  }

  internal static unsafe void InitColorTable()
  {
    fixed (COLOROBJECT* table = &ColorTable)
      FillColorTable(table);
    // _atexit_m returns -1 when the load has not set up the exit list or the list is full, and
    // then the brushes are not deleted at exit.
    _atexit_m(&DeleteColorTableBrushes);
  }

  internal static unsafe void DeleteColorTableBrushes()
  {
    fixed (COLOROBJECT* table = &ColorTable)
    {
      DeleteObject((void*) ((int*) table)[264]);
      DeleteObject((void*) ((int*) table)[265]);
    }
  }

  internal static unsafe void InitInstance()
  {
    tagWNDCLASSEXW windowClass = default;
    windowClass.lpfnWndProc = (delegate*<HWND__*, uint, uint, int, int>) &WndProc;
    fixed (char* name = "Program")
    {
      windowClass.lpszClassName = name;
      RegisterClassExW(&windowClass);
      WINDOW = CreateWindowExW(0U, name, name, 0U, 0, 0, 0, 0, null, null, null, null);
    }

    ShowWindow(WINDOW, 1);
    UpdateWindow(WINDOW);
  }

  internal static unsafe void StartCountdown()
  {
    T_Geri_Sayim = T_Geri_Sayim_Baslangic;
    YENIDEN_BAGLANTI_DENEMESI = true;
    // IsBackground lets the process end while the thread still runs; each call starts a further
    // thread.
    new Thread(() => Thread_GERI_SAYIM(null)) { IsBackground = true }.Start();
  }

  internal static unsafe int WndProc(HWND__* hWnd, uint message, uint wParam, int lParam)
  {
    switch (message)
    {
      // The command id is wParam's low word, which the ushort casts below take, so 0x00010068
      // gives 104.
      case WM_COMMAND:
        // 104 is the About menu item and 105 Exit.
        if ((ushort) wParam == 104)
        {
          // Template 103 is passed as an integer in place of a name pointer; the call returns only
          // when the dialog ends, and its result is not used.
          DialogBoxParamW(null, (char*) 103, hWnd, &About, 0);
          return 0;
        }
        if ((ushort) wParam == 105)
        {
          DestroyWindow(hWnd);
          return 0;
        }
        break;
      case WM_PAINT:
        tagPAINTSTRUCT paint;
        HDC__* hdc = BeginPaint(hWnd, &paint);
        if (YENIDEN_BAGLANTI_DENEMESI)
        {
          string text = T_Geri_Sayim.ToString();
          fixed (char* chars = text)
            TextOutW(hdc, 0, 0, chars, text.Length);
        }
        EndPaint(hWnd, &paint);
        return 0;
      // 1109 and 1141 are the countdown thread's refresh and reconnect messages.
      case 1109:
        // Invalidating with erase and then calling UpdateWindow paints the window at once instead
        // of waiting for the message loop.
        InvalidateRect(hWnd, null, 1);
        UpdateWindow(hWnd);
        return 0;
      case 1141:
        StartCountdown();
        return 0;
      case WM_DESTROY:
        PostQuitMessage(0);
        return 0;
    }

    return DefWindowProcW(hWnd, message, wParam, lParam);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool HasPerProcess()
  {
    return true;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool HasNative()
  {
    return true;
  }

  internal static unsafe void RunInDefaultAppDomain()
  {
    // This module runs in the default app domain, so its callback runs here.
    DllCookieStub(null);
  }

  internal static unsafe void LoadModule(b.LanguageSupport* support)
  {
    // The initialiser table holds the metadata tokens of the module's static initialisers.
    Action[] initialisers =
    {
      ResetExitHookRegistered, ResetExitHookFired, ResetIsInitialized, ResetPerProcessLoadState,
      ResetNativeLoadState, ResetPerAppDomainLoadState, ResetDefaultAppDomainLoadState, RunEmptyHook
    };
    // Each method's metadata token goes to ResolveMethodPointer, and the pointer it returns is
    // called with no arguments, so these run in the listed order before the stages below set the
    // states.
    foreach (Action initialiser in initialisers)
      ((delegate*<void>) ResolveMethodPointer((delegate*<void*>) initialiser.Method.MetadataToken))();

    if (DefaultAppDomainNeedsInitialization())
    {
      DefaultAppDomainLoadState = b.Progress.State.Started;
      InitializeDefaultAppDomain(support);
      DefaultAppDomainLoadState = b.Progress.State.Completed;
    }

    NativeLoadState = b.Progress.State.Started;
    // Each stage first replaces the message in the loader record's slot, so the slot holds the
    // text for the stage in progress.
    SetHandleMessage((NativeHandleSlot*) support, "The C++ module failed to load during native initialization.\n");
    // Only the load that finds the state uninitialized claims native startup; a later load leaves
    // OwnsNativeStartup as it was.
    if (__native_startup_state == __enative_startup_state.__uninitialized)
    {
      __native_startup_state = __enative_startup_state.__initialized;
      OwnsNativeStartup = true;
    }
    IsNativeInitialized = true;
    NativeLoadState = b.Progress.State.Completed;

    PerProcessLoadState = b.Progress.State.Started;
    SetHandleMessage((NativeHandleSlot*) support, "The C++ module failed to load during process initialization.\n");
    _initatexit_m();
    IsPerProcessInitialized = true;
    PerProcessLoadState = b.Progress.State.Completed;

    PerAppDomainLoadState = b.Progress.State.Started;
    SetHandleMessage((NativeHandleSlot*) support, "The C++ module failed to load during appdomain initialization.\n");
    _initatexit_app_domain();
    PerAppDomainLoadState = b.Progress.State.Completed;

    IsInitialized = true;
    ExitHookRegistered = 1;
    RegisterUnloadEvents(support);
  }

  internal static unsafe void UninitializeProcess()
  {
    if (IsPerProcessInitialized || IsNativeInitialized)
      RunExitCallbacks(null);
  }

  internal static object GetLockObject()
  {
    ValueType handle = GetManagedHandle();
    return handle == null ? null : ((GCHandle) handle).Target;
  }

  internal static unsafe void AllocateManagedHandle(object o)
  {
    ManagedHandle = GCHandle.ToIntPtr(GCHandle.Alloc(o)).ToPointer();
  }

  internal static unsafe void FreeManagedHandle()
  {
    // Call this once per AllocateManagedHandle: afterwards ManagedHandle is null, and
    // GCHandle.FromIntPtr throws on a zero pointer.
    GCHandle.FromIntPtr(new IntPtr(ManagedHandle)).Free();
    ManagedHandle = null;
  }

  internal static unsafe void _exit_callback()
  {
    RunExitList(ref __exit_list_size, ref __onexitbegin_m, ref __onexitend_m);
  }

  internal static unsafe void _app_exit_callback()
  {
    RunExitList(ref __exit_list_size_app_domain, ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    ReleaseInitCount();
  }

  /// <summary>
  /// Calls the entries from the last registered to the first, then frees the list.
  /// </summary>
  private static unsafe void RunExitList(ref uint size, ref void** begin, ref void** end)
  {
    if (size == 0)
      return;
    void** first = (void**) _decode_pointer(begin);
    void** entry = (void**) _decode_pointer(end);
    // end points one past the last entry, so the pre-decrement calls the newest first: with A at
    // first[0] and B at first[1], B runs, then A, then entry drops below first.
    while (--entry >= first)
      ((delegate*<void>) _decode_pointer(*entry))();

    // Zeroing size makes later _atexit_m calls return -1 and makes a repeated run of this list do
    // nothing.
    Marshal.FreeHGlobal(new IntPtr(first));
    size = 0;
    begin = null;
    end = null;
  }

  internal static unsafe int _atexit_m(delegate*<void> func)
  {
    int num = -1;
    bool locked = TryEnterHandleLock();
    try
    {
      // With size 32 the block is 128 bytes, so eight-byte pointers allow 16 entries; a 17th,
      // whose end+1 would reach byte 136, is refused.
      void** first = (void**) _decode_pointer(__onexitbegin_m);
      void** end = (void**) _decode_pointer(__onexitend_m);
      // __exit_list_size counts the four-byte units that _initatexit_m allocated; an entry takes a
      // whole pointer.
      if (__exit_list_size != 0 && (byte*) (end + 1) <= (byte*) first + __exit_list_size * sizeof(int))
      {
        *end = _encode_pointer(func);
        __onexitend_m = (void**) _encode_pointer(end + 1);
        num = 0;
      }
    }
    finally
    {
      if (locked)
        ExitHandleLock();
    }

    return num;
  }
}
