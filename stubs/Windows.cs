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

  public static void Sleep(uint p0)
  {
    Thread.Sleep((int) p0);
  }

  public static unsafe ushort RegisterClassExW(tagWNDCLASSEXW* p0)
  {
    lock (Windows)
    {
      WindowClasses[new string(p0->lpszClassName)] = new IntPtr(p0->lpfnWndProc);
      return (ushort) WindowClasses.Count;
    }
  }

  public static unsafe HWND__* CreateWindowExW(uint p0, char* p1, char* p2, uint p3, int p4, int p5, int p6, int p7, HWND__* p8, HMENU__* p9, HINSTANCE__* p10, void* p11)
  {
    Window window = new Window { Title = new string(p2) };
    int handle = Interlocked.Increment(ref LastHandle);
    lock (Windows)
    {
      if (!WindowClasses.TryGetValue(new string(p1), out window.Procedure))
        return null;
      Windows[handle] = window;
    }

    Console.WriteLine("window \"" + window.Title + "\" opens");
    return (HWND__*) handle;
  }

  public static unsafe int ShowWindow(HWND__* p0, int p1)
  {
    InvalidateRect(p0, null, 1);
    return 0;
  }

  public static unsafe int InvalidateRect(HWND__* p0, tagRECT* p1, int p2)
  {
    Window window = FindWindow(p0);
    if (window == null)
      return 0;
    window.NeedsPaint = true;
    return 1;
  }

  public static unsafe int UpdateWindow(HWND__* p0)
  {
    Window window = FindWindow(p0);
    if (window == null)
      return 0;
    if (window.NeedsPaint)
      SendMessageW(p0, WM_PAINT, 0U, 0);
    return 1;
  }

  public static unsafe HDC__* BeginPaint(HWND__* p0, tagPAINTSTRUCT* p1)
  {
    FindWindow(p0).NeedsPaint = false;
    return (HDC__*) p0;
  }

  public static unsafe int TextOutW(HDC__* p0, int p1, int p2, char* p3, int p4)
  {
    Console.WriteLine(new string(p3, 0, p4));
    return 1;
  }

  public static unsafe int EndPaint(HWND__* p0, tagPAINTSTRUCT* p1)
  {
    return 1;
  }

  public static unsafe int SendMessageW(HWND__* p0, uint p1, uint p2, int p3)
  {
    Window window = FindWindow(p0);
    if (window == null)
      return 0;
    return ((delegate*<HWND__*, uint, uint, int, int>) window.Procedure)(p0, p1, p2, p3);
  }

  public static unsafe int DefWindowProcW(HWND__* p0, uint p1, uint p2, int p3)
  {
    if (p1 == WM_CLOSE)
      DestroyWindow(p0);
    return 0;
  }

  public static unsafe int DestroyWindow(HWND__* p0)
  {
    Window window = FindWindow(p0);
    if (window == null)
      return 0;
    SendMessageW(p0, WM_DESTROY, 0U, 0);
    lock (Windows)
      Windows.Remove((int) p0);
    Console.WriteLine("window \"" + window.Title + "\" closes");
    return 1;
  }

  public static void PostQuitMessage(int p0)
  {
    lock (Windows)
      PostedMessages.Enqueue(new tagMSG { message = WM_QUIT, wParam = (uint) p0 });
  }

  public static unsafe int GetMessageW(tagMSG* p0, HWND__* p1, uint p2, uint p3)
  {
    while (true)
    {
      lock (Windows)
      {
        if (PostedMessages.Count > 0)
        {
          *p0 = PostedMessages.Dequeue();
          return p0->message == WM_QUIT ? 0 : 1;
        }

        *p0 = new tagMSG { hwnd = Windows.Count > 0 ? (HWND__*) Windows.Keys.Min() : null };
      }

      string line = Console.ReadLine();
      if (line == null)
      {
        p0->message = WM_CLOSE;
        return 1;
      }

      if (uint.TryParse(line.Trim(), out p0->wParam))
      {
        p0->message = WM_COMMAND;
        return 1;
      }
    }
  }

  public static unsafe int TranslateMessage(tagMSG* p0)
  {
    return 0;
  }

  public static unsafe int DispatchMessageW(tagMSG* p0)
  {
    return SendMessageW(p0->hwnd, p0->message, p0->wParam, p0->lParam);
  }

  /// <summary>
  /// Runs a modal dialog from the template p1 with the procedure p3, and returns the result that
  /// the procedure gives EndDialog.
  /// </summary>
  public static unsafe int DialogBoxParamW(HINSTANCE__* p0, char* p1, HWND__* p2, delegate*<HWND__*, uint, uint, int, int> p3, int p4)
  {
    HWND__* dialog = (HWND__*) Interlocked.Increment(ref LastHandle);
    Console.WriteLine("dialog " + (int) p1 + " opens");
    p3(dialog, WM_INITDIALOG, 0U, p4);
    int result;
    while (!DialogResults.TryGetValue((int) dialog, out result))
    {
      string line = Console.ReadLine();
      if (line == null)
        p3(dialog, WM_COMMAND, 2U, 0);
      else if (uint.TryParse(line.Trim(), out uint id))
        p3(dialog, WM_COMMAND, id, 0);
    }

    DialogResults.Remove((int) dialog);
    Console.WriteLine("dialog " + (int) p1 + " ends with " + result);
    return result;
  }

  public static unsafe int EndDialog(HWND__* p0, int p1)
  {
    DialogResults[(int) p0] = p1;
    return 1;
  }

  public static unsafe HBRUSH__* CreateSolidBrush(uint p0)
  {
    int handle = Interlocked.Increment(ref LastHandle);
    lock (GdiObjects)
      GdiObjects.Add(handle);
    return (HBRUSH__*) handle;
  }

  public static unsafe int DeleteObject(void* p0)
  {
    lock (GdiObjects)
      return GdiObjects.Remove((int) p0) ? 1 : 0;
  }
}
