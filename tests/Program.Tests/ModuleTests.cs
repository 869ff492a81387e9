/*
 * Exercises Module1's load and exit machinery by loading the module as Main does and unloading it
 * through OnAppDomainUnload. The tests check the stage states after a load, and the order,
 * capacity and one-time running of exit functions. They also check a lock object shared through a
 * use count, the loader record's message slot, method lookup by metadata token and the bounded
 * string copies. Module1's state is static and shared, so tests that load the module also unload
 * it before they finish.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Xunit;

// Module1 is static state, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
  /// <summary>
  /// Records the order in which exit functions run; it is static because the registered functions
  /// must be static methods, and each test that uses it clears it first.
  /// </summary>
  private static readonly List<int> Calls = new List<int>();

  private static void First() => Calls.Add(1);

  private static void Second() => Calls.Add(2);

  // The module loads as Main loads it.
  internal static void Load()
  {
    b.LanguageSupport support;
    Module1.AllocateHandle(&support);
    Module1.RunNativeEntry(&support);
    Module1.FreeHandle(&support);
  }

  internal static void Unload() => Module1.OnAppDomainUnload(null, EventArgs.Empty);

  [Fact]
  public void LoadCompletesEveryStageAndSetsUpBothExitLists()
  {
    Load();
    try
    {
      var completed = b.Progress.State.Completed;
      Assert.Equal(new[] { completed, completed, completed, completed },
        new[] { Module1.DefaultAppDomainLoadState, Module1.NativeLoadState, Module1.PerProcessLoadState,
          Module1.PerAppDomainLoadState });
      Assert.True(Module1.IsInitialized);
      Assert.Equal(1, Module1.ExitHookRegistered);
      // 32 four-byte units make a 128-byte block for each list.
      Assert.Equal(32U, Module1.__exit_list_size);
      Assert.Equal(32U, Module1.__exit_list_size_app_domain);
    }
    finally
    {
      // Unloading in finally leaves the module unloaded for the next test even when an assertion
      // fails.
      Unload();
    }
  }

  [Fact]
  public void UnloadingTheDomainRunsItsExitList()
  {
    // An environment variable is process-wide, so a callback running in the other domain can
    // report back; AppDomain.CreateDomain needs .NET Framework or Mono and throws
    // PlatformNotSupportedException on .NET Core.
    Environment.SetEnvironmentVariable("EXIT_LIST_RAN", null);
    AppDomain domain = AppDomain.CreateDomain("loaded", null, AppDomain.CurrentDomain.SetupInformation);
    domain.DoCallBack(LoadAndRegister);
    AppDomain.Unload(domain);
    Assert.Equal("yes", Environment.GetEnvironmentVariable("EXIT_LIST_RAN"));
  }

  private static void LoadAndRegister()
  {
    Load();
    Module1._atexit_m(&MarkExitListRan);
  }

  private static void MarkExitListRan() => Environment.SetEnvironmentVariable("EXIT_LIST_RAN", "yes");

  [Fact]
  public void SecondLoadSkipsTheDefaultAppDomainStage()
  {
    Load();
    Load();
    Assert.Equal(b.Progress.State.Idle, Module1.DefaultAppDomainLoadState);
    Assert.Equal(b.Progress.State.Completed, Module1.PerAppDomainLoadState);
    // The second count is undone as a failed load undoes it, then the module unloads.
    Module1.FinalizeAfterFailure(null, null);
    Unload();
    Assert.False(Module1.IsPerProcessInitialized);
  }

  [Fact]
  public void UnloadRunsRegisteredFunctionsOnceLastFirst()
  {
    Calls.Clear();
    Load();
    Assert.Equal(0, Module1._atexit_m(&First));
    Assert.Equal(0, Module1._atexit_m(&Second));
    Unload();
    // The second unload finds the list already run and freed, so each function has run once, 2
    // before 1.
    Unload();
    Assert.Equal(new[] { 2, 1 }, Calls);
  }

  [Fact]
  public void ExitListRefusesWhenFullOrNotSetUp()
  {
    Calls.Clear();
    Load();
    int registered = 0;
    while (Module1._atexit_m(&First) == 0)
      registered++;
    // 128 bytes hold 16 eight-byte pointers or 32 four-byte ones.
    Assert.Equal(128 / sizeof(void*), registered);
    Unload();
    Assert.Equal(registered, Calls.Count);
    // After the unload the list is gone, so registration is refused.
    Assert.Equal(-1, Module1._atexit_m(&First));
  }

  [Fact]
  public void CountedUsersShareOneLockAndTheLastReleaseFreesIt()
  {
    Module1.EnsureManagedHandle();
    object shared = Module1.GetLockObject();
    Module1.EnsureManagedHandle();
    Assert.Same(shared, Module1.GetLockObject());
    // Earlier tests may have left more users, so the loop releases down to one and checks that the
    // object survives each release.
    for (int users = Module1.InitCount; users > 1; users--)
    {
      Module1.ReleaseInitCount();
      Assert.Same(shared, Module1.GetLockObject());
    }

    Module1.ReleaseInitCount();
    Assert.Null(Module1.GetLockObject());
  }

  [Fact]
  public void MessageSlotKeepsTheLastMessageAndLogicErrorGivesItsText()
  {
    NativeHandleSlot slot;
    Module1.AllocGCHandleInto(&slot);
    Module1.SetHandleMessage(&slot, "first");
    Module1.SetHandleMessage(&slot, "second");
    Assert.Equal("second", Module1.GetHandleMessage(&slot));
    Module1.FreeGCHandleAt(&slot);

    // The text ends in a null byte because the result is read as a C string.
    fixed (byte* text = Encoding.ASCII.GetBytes("out of range\0"))
    {
      StandardLibrary.logic_error error = default;
      error.Message.Text = (sbyte*) text;
      Assert.Equal("out of range", new string(Module1.GetLogicErrorMessage(&error)));
    }
  }

  [Fact]
  public void MethodTokenResolvesToACallablePointer()
  {
    Module1.IsInitialized = true;
    int token = typeof(Module1).GetMethod("ResetIsInitialized", BindingFlags.Static | BindingFlags.NonPublic).MetadataToken;
    ((delegate*<void>) Module1.ResolveMethodPointer((delegate*<void*>) token))();
    Assert.False(Module1.IsInitialized);
  }

  [Fact]
  public void CopiesTakeWhatFitsAndRefuseOneCharacterMore()
  {
    a.LongCharBuffer buffer;
    sbyte* destination = (sbyte*) &buffer;
    // ShortCharBuffer has 10 bytes: 9 characters and the terminator fit, while 10 characters need
    // 11 bytes and are refused with the destination emptied.
    fixed (byte* fits = Encoding.ASCII.GetBytes(new string('x', 9) + "\0"))
    fixed (byte* tooLong = Encoding.ASCII.GetBytes(new string('x', 10) + "\0"))
    {
      Assert.Equal(0, Module1.CopyShortString((a.ShortCharBuffer*) destination, (sbyte*) fits));
      Assert.Equal(new string('x', 9), new string(destination));
      Assert.NotEqual(0, Module1.CopyShortString((a.ShortCharBuffer*) destination, (sbyte*) tooLong));
      Assert.Equal("", new string(destination));
    }

    // LongCharBuffer has 255 bytes, so 254 characters fit and 255 do not.
    fixed (byte* fits = Encoding.ASCII.GetBytes(new string('y', 254) + "\0"))
    fixed (byte* tooLong = Encoding.ASCII.GetBytes(new string('y', 255) + "\0"))
    {
      Assert.Equal(0, Module1.CopyLongString(&buffer, (sbyte*) fits));
      Assert.Equal(new string('y', 254), new string(destination));
      Assert.NotEqual(0, Module1.CopyLongString(&buffer, (sbyte*) tooLong));
      Assert.Equal("", new string(destination));
    }
  }
}
