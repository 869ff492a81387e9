/*
 * Runs the program as a child process under mono, typing command ids into its standard input and
 * reading what it prints. Other tests call Module1's window code directly with Console redirected,
 * to check the countdown's timing, how the About dialog ends and the colour table. Console streams
 * and the window are restored in finally blocks so that later tests see the real streams.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

public unsafe class StartTests
{
  private static string[] Lines(string text) => text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

  [Fact]
  public void ProgramOpensCountsDownTakesIdsAndClosesAtEndOfInput()
  {
    // The argument 0 starts the countdown at 0, so the first painted line is "0".
    var start = new ProcessStartInfo("mono", "Program.exe 0")
    {
      WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      UseShellExecute = false
    };
    using (Process program = Process.Start(start))
    {
      Assert.Equal("window \"Program\" opens", program.StandardOutput.ReadLine());
      Assert.Equal("0", program.StandardOutput.ReadLine());
      // 104 opens the About dialog and 1 ends it; closing input then closes the window, which
      // posts the quit message with code 0.
      program.StandardInput.Write("104\n1\n");
      program.StandardInput.Close();
      bool exited = program.WaitForExit(10000);
      // Killing a hung child keeps it from outliving the test before ReadToEnd waits for its
      // output.
      if (!exited)
        program.Kill();
      string rest = program.StandardOutput.ReadToEnd();
      Assert.True(exited);
      Assert.Equal(new[] { "dialog 103 opens", "dialog 103 ends with 1", "window \"Program\" closes" }, Lines(rest));
      Assert.Equal(0, program.ExitCode);
    }
  }

  [Fact]
  public void CountdownPaintsEachValueASecondApartThenStartsTheNext()
  {
    var output = new StringWriter();
    TextWriter console = Console.Out;
    Console.SetOut(output);
    try
    {
      Module1.InitInstance();
      Module1.T_Geri_Sayim_Baslangic = 1;
      var clock = Stopwatch.StartNew();
      Module1.StartCountdown();
      while (Lines(output.ToString()).Length < 4 && clock.Elapsed.TotalSeconds < 10)
        Thread.Sleep(20);
      // 1, 0 and the finished state, which paints nothing, take a second each.
      Assert.InRange(clock.Elapsed.TotalSeconds, 2.9, 10);
      Assert.Equal(new[] { "window \"Program\" opens", "1", "0", "1" }, Lines(output.ToString()));
    }
    finally
    {
      Module1.DestroyWindow(Module1.WINDOW);
      Console.SetOut(console);
    }
  }

  [Fact]
  public void AboutBoxEndsOnlyWithOkOrCancel()
  {
    var output = new StringWriter();
    TextWriter console = Console.Out;
    TextReader input = Console.In;
    Console.SetOut(output);
    // 7 must leave the dialog open and 1 must end it; 273 and 104 are WM_COMMAND and the About id.
    Console.SetIn(new StringReader("7\n1\n"));
    try
    {
      Module1.WndProc(null, 273U, 104U, 0);
    }
    finally
    {
      Console.SetOut(console);
      Console.SetIn(input);
    }

    Assert.Equal(new[] { "dialog 103 opens", "dialog 103 ends with 1" }, Lines(output.ToString()));
  }

  [Fact]
  public void ColourTableHoldsEveryColourInOrderAndItsBrushesAreDeletedAtExit()
  {
    ModuleTests.Load();
    // Loading first sets up the exit list, so InitColorTable can register the deletion of the
    // brushes.
    Module1.InitColorTable();
    var colours = (int[]) typeof(Module1).GetField("ColorTableValues", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    var slots = new int[266];
    fixed (COLOROBJECT* table = &Module1.ColorTable)
      for (int i = 0; i < slots.Length; i++)
        slots[i] = ((int*) table)[i];
    ModuleTests.Unload();

    Assert.Equal(264, colours.Length);
    Assert.Equal(colours, slots.Take(264));
    Assert.NotEqual(0, slots[264]);
    Assert.NotEqual(slots[264], slots[265]);
    // A result of 0 means the unload's exit list has already deleted both handles.
    Assert.Equal(0, Module1.DeleteObject((void*) slots[264]));
    Assert.Equal(0, Module1.DeleteObject((void*) slots[265]));
  }
}
