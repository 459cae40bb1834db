// Stand-in for the maker's common library: reference counted messages and the message receiver.

using System;
using System.Collections.Generic;
using System.Threading;

namespace wclCommon
{
  /** Message categories. */
  public enum wclMessageCategory
  {
    /** Messages of the communication connections. */
    Connection
  }

  /** Defines how a receiver processes its messages. */
  public enum wclMessageProcessingMethod
  {
    /** Messages are handled in order on one message thread shared by all receivers. */
    mpAsync
  }

  /** Base class of messages.<br>
      A new message holds one reference, a successful Post takes another for the receiver and each
      Release drops one. Free runs once, when the last reference is dropped. */
  public abstract class wclMessage
  {
    private wclMessageCategory FCategory;
    private byte FId;
    private int FRefCount;

    /** Message category. */
    public wclMessageCategory Category { get { return this.FCategory; } }
    /** Message ID. */
    public byte Id { get { return this.FId; } }

    /** Class constructor.
      @param Category Message category.
      @param Id Message ID. */
    protected wclMessage(wclMessageCategory Category, byte Id)
    {
      this.FCategory = Category;
      this.FId = Id;
      this.FRefCount = 1;
    }

    /** Takes a reference for a receiver. */
    internal void AddRef()
    {
      Interlocked.Increment(ref this.FRefCount);
    }

    /** Frees the message's resources. Called once, when the last reference is released. */
    protected virtual void Free()
    {
    }

    /** Drops one reference. */
    public void Release()
    {
      if (Interlocked.Decrement(ref this.FRefCount) == 0)
        this.Free();
    }
  }

  /** Base class of the connection messages. */
  public abstract class wclConnectionCategoryMessage : wclMessage
  {
    /** Class constructor.
      @param Id Message ID. */
    protected wclConnectionCategoryMessage(byte Id)
      : base(wclMessageCategory.Connection, Id)
    {
    }
  }

  /** Receives posted messages and raises OnMessage for each of them.<br>
      The handlers of all receivers run in posting order on one message thread, never on the
      posting thread, as in a window's message loop. */
  public class wclMessageReceiver
  {
    // One queue and one message thread serve all receivers. FLock guards the queue, the thread and
    // every receiver's FOpened.
    private static readonly object FLock = new object();
    private static readonly List<(wclMessageReceiver Receiver, wclMessage Message)> FQueue =
      new List<(wclMessageReceiver Receiver, wclMessage Message)>();
    private static Thread FThread = null;

    private bool FOpened;
    private wclMessageProcessingMethod FMethod;

    /** Raised on the message thread for each message posted to this receiver. */
    public event Action<wclMessage> OnMessage;

    /** Messages processing method given to Open. */
    public wclMessageProcessingMethod Method { get { return this.FMethod; } }

    private static void ProcessMessages()
    {
      while (true)
      {
        (wclMessageReceiver Receiver, wclMessage Message) Item;
        lock (FLock)
        {
          while (FQueue.Count == 0)
            Monitor.Wait(FLock);
          Item = FQueue[0];
          FQueue.RemoveAt(0);
        }

        try
        {
          if (Item.Receiver.OnMessage != null)
            Item.Receiver.OnMessage(Item.Message);
        }
        finally
        {
          // Drops the reference Post took.
          Item.Message.Release();
        }
      }
    }

    /** Opens the receiver, so that it takes posted messages.
      @param Method Messages processing method.
      @return Zero if successful, an error code otherwise. */
    public int Open(wclMessageProcessingMethod Method)
    {
      lock (FLock)
      {
        // The message thread starts with the first receiver opened.
        if (FThread == null)
          FThread = wclThreads.CreateThread(ProcessMessages);

        this.FMethod = Method;
        this.FOpened = true;
      }
      return wclErrors.WCL_E_SUCCESS;
    }

    /** Closes the receiver. Messages still queued for it are released without being handled.<br>
      Does not wait for the message thread, so it may be called from a handler. */
    public void Close()
    {
      List<wclMessage> Dropped = new List<wclMessage>();
      lock (FLock)
      {
        this.FOpened = false;
        FQueue.RemoveAll(Item =>
        {
          if (Item.Receiver != this)
            return false;
          Dropped.Add(Item.Message);
          return true;
        });
      }

      foreach (wclMessage Message in Dropped)
        Message.Release();
    }

    /** Queues a message for the message thread. The receiver takes its own reference.
      @param Message The message.
      @param Reserved Not used by the stand-in; every caller passes false.
      @return Zero if successful, an error code when the receiver is not open. */
    public int Post(wclMessage Message, bool Reserved)
    {
      lock (FLock)
      {
        if (!this.FOpened)
          return wclErrors.WCL_E_INVALID_ARGUMENT;

        Message.AddRef();
        FQueue.Add((this, Message));
        Monitor.Pulse(FLock);
      }
      return wclErrors.WCL_E_SUCCESS;
    }
  }
}
