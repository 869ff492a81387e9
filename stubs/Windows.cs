// Stand-in for Windows without a screen: the handle types and structures that the module names,
// and the window, painting, message, dialog and GDI calls that it makes. A window is a handle with
// its class's procedure; painted text is written as a line to standard output, and a window or
// dialog that opens or closes says so in a line. Standard input is the user: each line is the id of
// a menu command (or, while a dialog is open, of the button pressed); the end of input closes the
// main window, or presses Cancel in a dialog.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal struct HWND__
{
}

internal struct HDC__
{
}

internal struct HPEN__
{
}

internal struct HMENU__
{
}

internal struct HINSTANCE__
{
}

internal struct HICON__
{
}

internal struct HACCEL__
{
}

internal struct HKEY__
{
}

internal struct HBRUSH__
{
}

internal struct HFONT__
{
}

internal struct tagPAINTSTRUCT
{
}

internal struct tagRECT
{
}

internal unsafe struct tagWNDCLASSEXW
{
  internal void* lpfnWndProc;
  internal char* lpszClassName;
}

internal unsafe struct tagMSG
{
  internal HWND__* hwnd;
  internal uint message;
  internal uint wParam;
  internal int lParam;
}

internal struct _SECURITY_ATTRIBUTES
{
}

internal partial class Module1
{
  private const uint WM_DESTROY = 2;
  private const uint WM_PAINT = 15;
  private const uint WM_CLOSE = 16;
  private const uint WM_QUIT = 18;
  private const uint WM_INITDIALOG = 272;
  private const uint WM_COMMAND = 273;

  private class Window
  {
    internal IntPtr Procedure;
    internal string Title;
    internal bool NeedsPaint;
  }

  private static readonly Dictionary<string, IntPtr> WindowClasses = new Dictionary<string, IntPtr>();
  private static readonly Dictionary<int, Window> Windows = new Dictionary<int, Window>();
  private static readonly Dictionary<int, int> DialogResults = new Dictionary<int, int>();
  private static readonly HashSet<int> GdiObjects = new HashSet<int>();
  private static readonly Queue<tagMSG> PostedMessages = new Queue<tagMSG>();
  private static int LastHandle;

  private static unsafe Window FindWindow(HWND__* hWnd)
  {
    lock (Windows)
      return Windows.TryGetValue((int) hWnd, out Window window) ? window : null;
  }

  public static void Sleep(uint dwMilliseconds)
  {
    Thread.Sleep((int) dwMilliseconds);
  }

  public static unsafe ushort RegisterClassExW(tagWNDCLASSEXW* lpwcx)
  {
    lock (Windows)
    {
      WindowClasses[new string(lpwcx->lpszClassName)] = new IntPtr(lpwcx->lpfnWndProc);
      return (ushort) WindowClasses.Count;
    }
  }

  /// <summary>
  /// No WM_NCCREATE or WM_CREATE reaches the window procedure here, unlike Windows, which sends
  /// both during CreateWindowExW.
  /// </summary>
  public static unsafe HWND__* CreateWindowExW(uint dwExStyle, char* lpClassName, char* lpWindowName, uint dwStyle, int X, int Y, int nWidth, int nHeight, HWND__* hWndParent, HMENU__* hMenu, HINSTANCE__* hInstance, void* lpParam)
  {
    Window window = new Window { Title = new string(lpWindowName) };
    int handle = Interlocked.Increment(ref LastHandle);
    lock (Windows)
    {
      if (!WindowClasses.TryGetValue(new string(lpClassName), out window.Procedure))
        return null;
      Windows[handle] = window;
    }

    Console.WriteLine("window \"" + window.Title + "\" opens");
    return (HWND__*) handle;
  }

  public static unsafe int ShowWindow(HWND__* hWnd, int nCmdShow)
  {
    InvalidateRect(hWnd, null, 1);
    return 0;
  }

  public static unsafe int InvalidateRect(HWND__* hWnd, tagRECT* lpRect, int bErase)
  {
    Window window = FindWindow(hWnd);
    if (window == null)
      return 0;
    window.NeedsPaint = true;
    return 1;
  }

  public static unsafe int UpdateWindow(HWND__* hWnd)
  {
    Window window = FindWindow(hWnd);
    if (window == null)
      return 0;
    if (window.NeedsPaint)
      SendMessageW(hWnd, WM_PAINT, 0U, 0);
    return 1;
  }

  public static unsafe HDC__* BeginPaint(HWND__* hWnd, tagPAINTSTRUCT* lpPaint)
  {
    // An unknown handle throws NullReferenceException here, whereas Windows' BeginPaint returns
    // NULL.
    FindWindow(hWnd).NeedsPaint = false;
    return (HDC__*) hWnd;
  }

  public static unsafe int TextOutW(HDC__* hdc, int x, int y, char* lpString, int c)
  {
    Console.WriteLine(new string(lpString, 0, c));
    return 1;
  }

  public static unsafe int EndPaint(HWND__* hWnd, tagPAINTSTRUCT* lpPaint)
  {
    return 1;
  }

  public static unsafe int SendMessageW(HWND__* hWnd, uint Msg, uint wParam, int lParam)
  {
    Window window = FindWindow(hWnd);
    if (window == null)
      return 0;
    return ((delegate*<HWND__*, uint, uint, int, int>) window.Procedure)(hWnd, Msg, wParam, lParam);
  }

  public static unsafe int DefWindowProcW(HWND__* hWnd, uint Msg, uint wParam, int lParam)
  {
    // Only WM_CLOSE gets default handling here, unlike Windows' DefWindowProc, which also handles
    // many other messages.
    if (Msg == WM_CLOSE)
      DestroyWindow(hWnd);
    return 0;
  }

  public static unsafe int DestroyWindow(HWND__* hWnd)
  {
    Window window = FindWindow(hWnd);
    if (window == null)
      return 0;
    SendMessageW(hWnd, WM_DESTROY, 0U, 0);
    lock (Windows)
      Windows.Remove((int) hWnd);
    Console.WriteLine("window \"" + window.Title + "\" closes");
    return 1;
  }

  public static void PostQuitMessage(int nExitCode)
  {
    lock (Windows)
      PostedMessages.Enqueue(new tagMSG { message = WM_QUIT, wParam = (uint) nExitCode });
  }

  /// <summary>
  /// The window and message-range filters are ignored here, unlike Windows, which returns only
  /// messages that match them.
  /// </summary>
  public static unsafe int GetMessageW(tagMSG* lpMsg, HWND__* hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
  {
    while (true)
    {
      lock (Windows)
      {
        if (PostedMessages.Count > 0)
        {
          *lpMsg = PostedMessages.Dequeue();
          return lpMsg->message == WM_QUIT ? 0 : 1;
        }

        *lpMsg = new tagMSG { hwnd = Windows.Count > 0 ? (HWND__*) Windows.Keys.Min() : null };
      }

      string line = Console.ReadLine();
      if (line == null)
      {
        lpMsg->message = WM_CLOSE;
        return 1;
      }

      if (uint.TryParse(line.Trim(), out lpMsg->wParam))
      {
        lpMsg->message = WM_COMMAND;
        return 1;
      }
    }
  }

  public static unsafe int TranslateMessage(tagMSG* lpMsg)
  {
    // This always returns 0 here; Windows' TranslateMessage turns key messages into character
    // messages.
    return 0;
  }

  public static unsafe int DispatchMessageW(tagMSG* lpMsg)
  {
    return SendMessageW(lpMsg->hwnd, lpMsg->message, lpMsg->wParam, lpMsg->lParam);
  }

  /// <summary>
  /// Runs a modal dialog from the template lpTemplateName with the procedure lpDialogFunc, and
  /// returns the result that the procedure gives EndDialog.
  /// </summary>
  public static unsafe int DialogBoxParamW(HINSTANCE__* hInstance, char* lpTemplateName, HWND__* hWndParent, delegate*<HWND__*, uint, uint, int, int> lpDialogFunc, int dwInitParam)
  {
    // The owner window is not disabled here, unlike Windows, which disables it while a modal
    // dialog runs.
    HWND__* dialog = (HWND__*) Interlocked.Increment(ref LastHandle);
    Console.WriteLine("dialog " + (int) lpTemplateName + " opens");
    lpDialogFunc(dialog, WM_INITDIALOG, 0U, dwInitParam);
    int result;
    while (!DialogResults.TryGetValue((int) dialog, out result))
    {
      string line = Console.ReadLine();
      if (line == null)
        lpDialogFunc(dialog, WM_COMMAND, 2U, 0);
      else if (uint.TryParse(line.Trim(), out uint id))
        lpDialogFunc(dialog, WM_COMMAND, id, 0);
    }

    DialogResults.Remove((int) dialog);
    Console.WriteLine("dialog " + (int) lpTemplateName + " ends with " + result);
    return result;
  }

  public static unsafe int EndDialog(HWND__* hDlg, int nResult)
  {
    DialogResults[(int) hDlg] = nResult;
    return 1;
  }

  public static unsafe HBRUSH__* CreateSolidBrush(uint color)
  {
    int handle = Interlocked.Increment(ref LastHandle);
    lock (GdiObjects)
      GdiObjects.Add(handle);
    return (HBRUSH__*) handle;
  }

  public static unsafe int DeleteObject(void* ho)
  {
    lock (GdiObjects)
      return GdiObjects.Remove((int) ho) ? 1 : 0;
  }
}
