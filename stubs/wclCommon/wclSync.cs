// Stand-in for the maker's common library: waitable synchronization objects (namespace wclSync).

using System;
using System.Threading;

namespace wclSync
{
  /** Base class of objects a thread can wait on. */
  public abstract class wclWaitableSyncObject : IDisposable
  {
    /** The system object waited on. */
    protected readonly WaitHandle FHandle;

    /** Class constructor.
      @param Handle The system object waited on. */
    protected wclWaitableSyncObject(WaitHandle Handle)
    {
      this.FHandle = Handle;
    }

    /** Waits without a limit until one of the objects is signaled.
      @param Objects Objects to wait on.
      @return Index of the signaled object. */
    public static uint WaitAny(wclWaitableSyncObject[] Objects)
    {
      WaitHandle[] Handles = new WaitHandle[Objects.Length];
      for (int i = 0; i < Objects.Length; i++)
        Handles[i] = Objects[i].FHandle;
      return (uint)WaitHandle.WaitAny(Handles);
    }

    /** Waits without a limit until the object is signaled. */
    public void WaitOne()
    {
      this.FHandle.WaitOne();
    }

    /** Frees the system object. */
    public void Dispose()
    {
      this.FHandle.Dispose();
    }
  }

  /** An event object. */
  public abstract class wclEvent : wclWaitableSyncObject
  {
    /** Class constructor.
      @param Event The system event. */
    protected wclEvent(EventWaitHandle Event)
      : base(Event)
    {
    }

    /** Signals the event. */
    public void SetEvent()
    {
      ((EventWaitHandle)this.FHandle).Set();
    }
  }

  /** An event that stays signaled once set. */
  public class wclManualResetEvent : wclEvent
  {
    private wclManualResetEvent()
      : base(new ManualResetEvent(false))
    {
    }

    /** Creates an event that is not signaled.
      @return The new event. */
    public static wclManualResetEvent Create()
    {
      return new wclManualResetEvent();
    }
  }
}
