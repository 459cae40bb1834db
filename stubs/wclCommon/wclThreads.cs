// Stand-in for the maker's common library: thread and unmanaged memory helpers.

using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace wclCommon
{
  /** Thread helpers. */
  public static class wclThreads
  {
    /** Creates a background thread.
      @param Start The thread method.
      @param Suspended When true the thread is not started until ResumeThread is called.
      @return The new thread. */
    public static Thread CreateThread(ThreadStart Start, bool Suspended = false)
    {
      Thread Result = new Thread(Start);
      // A background thread does not keep the process alive.
      Result.IsBackground = true;
      if (!Suspended)
        Result.Start();
      return Result;
    }

    /** Starts a thread created suspended.
      @param Thread The thread to start. */
    public static void ResumeThread(Thread Thread)
    {
      Thread.Start();
    }

    /** Waits for a thread to end and clears the variable that holds it.
      @param Thread The thread to close. */
    public static void CloseThread(ref Thread Thread)
    {
      if (Thread != null)
      {
        Thread.Join();
        Thread = null;
      }
    }
  }

  /** Unmanaged memory helpers. */
  public static class wclHelpers
  {
    /** Allocates unmanaged memory.
      @param Size Size of the memory in bytes.
      @return The allocated memory or IntPtr.Zero when it can not be had. */
    public static IntPtr AllocHGlobal(int Size)
    {
      try
      {
        return Marshal.AllocHGlobal(Size);
      }
      catch (OutOfMemoryException)
      {
        return IntPtr.Zero;
      }
    }

    /** Fills unmanaged memory with zeros.
      @param Buffer The memory to clear.
      @param Size Size of the memory in bytes. */
    public static void ZeroHGlobal(IntPtr Buffer, int Size)
    {
      Marshal.Copy(new byte[Size], 0, Buffer, Size);
    }
  }
}
