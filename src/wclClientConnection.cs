using System;
using System.Linq;
using System.Threading;
using wclSync;

namespace wclCommunication
{
  /** Base class for any client connections. */
  public abstract class wclClientConnection : wclCustomConnection
  {
    /** Connect event handler. */
    public event wclClientConnectionConnectEvent OnConnect;
    /** Disconnect event handler. */
    public event wclClientConnectionDisconnectEvent OnDisconnect;

    private wclClientState FState;
    private uint FTimeout;                // Connection operation timeout in ms
    private wclManualResetEvent FConnectedEvent;      // If connecting is success
    private wclManualResetEvent FDisconnectEvent;     // Used in the thread for disconnecting
    private Thread FThread;

    /** Connection state. */
    public wclClientState State { get { return this.FState; } }
    /** Session open action timeout. */
    public uint Timeout { get { return this.FTimeout; } }

    /// <summary>
    /// Runs on the connection's own thread. The connect result is posted to the receiver, so
    /// OnConnect is raised during message processing and not on this thread.
    /// </summary>
    private void CommunicationThread()
    {
      // HalConnect gets the disconnect event so that a Disconnect call made while connecting can
      // abort it.
      int Res = this.HalConnect(this.FDisconnectEvent);

      wclClientConnectMessage Message = new wclClientConnectMessage(Res);
      this.Receiver.Post(Message, false); Message.Release();

      // On failure the thread ends here. The posted error makes MessageReceived call
      // InternalDisconnect, which closes this thread.
      if (Res == wclCommon.wclErrors.WCL_E_SUCCESS)
      {
        // Index 0 is FConnectedEvent, set by MessageReceived once the state is csConnected. Index
        // 1 means a disconnect came first, so HalCommunicate is skipped but HalDisconnect still
        // runs.
        if (wclWaitableSyncObject.WaitAny(new wclWaitableSyncObject[] { this.FConnectedEvent, this.FDisconnectEvent }) == 0)
          this.HalCommunicate(this.FDisconnectEvent);

        // Close the connection
        this.HalDisconnect();
      }
    }
    /** Close the connection and release allocated resources.
      @param Reason Disconnect reason. */
    protected void InternalDisconnect(int Reason)
    {
      // If connecting or connected, close the connection and free all resources
      wclClientState State;
      
      // The state is read and changed under one lock, so only one caller leaves csConnecting or
      // csConnected. A second caller sees csDisconnecting and does nothing.
      lock(this.CS)
      {
        State = this.FState;
        if ((this.FState==wclClientState.csConnecting) ||
            (this.FState==wclClientState.csConnected))
          this.FState = wclClientState.csDisconnecting;
      }
      // Uses the captured State, because FState is now csDisconnecting. A disconnect while still
      // connecting is reported through OnConnect, never OnDisconnect, and the code is non-zero
      // even when the reason is success.
      if ((State==wclClientState.csConnecting) ||
          (State==wclClientState.csConnected))
      {
        // Close reader and writer
        this.Receiver.Close();
        // Signal the thread to close
        this.FDisconnectEvent.SetEvent();

        // Terminate the thread
        wclCommon.wclThreads.CloseThread(ref this.FThread);

        // The events are disposed only after the thread is closed, because the thread waits on
        // them.
        this.FDisconnectEvent.Dispose(); this.FDisconnectEvent = null;
        this.FConnectedEvent.Dispose(); this.FConnectedEvent = null;
        
        // Handlers below run with the state already csDisconnected, so a handler can call Connect
        // again.
        this.FState = wclClientState.csDisconnected;
        // If not connecting before, fire disconnect event
        if (State != wclClientState.csConnecting)
        {
          if (State==wclClientState.csConnected)
            this.DoDisconnect(Reason);
        }
        else
        {
          // Notify application about connection result
          if (Reason == wclCommon.wclErrors.WCL_E_SUCCESS)
            this.DoConnect(wclConnectionErrors.WCL_E_CONNECTION_TERMINATED_BY_USER);
          else
            this.DoConnect(Reason);
        }
      }
    }
    /** Posts a message that a connection has been closed.
      @param Reason Disconnect reason. */
    protected void NotifyClosed(int Reason)
    {
      // The disconnect is handled later, when MessageReceived processes this message, not inside
      // this call.
      wclClientDisconnectMessage Msg = new wclClientDisconnectMessage(Reason);
      this.Receiver.Post(Msg, false); Msg.Release();
    }
    /** Processed a received message.
      @param Message Message for processing. */
    protected override void MessageReceived(wclCommon.wclMessage Message)
    {
      // Base handling runs first for every message.
      base.MessageReceived(Message);

      // Check a category
      if (Message.Category == wclCommon.wclMessageCategory.Connection)
      {
        switch (Message.Id)
        {
          case wclConnectionMessage.WCL_MSG_ID_CONNECTION_CLIENT_CONNECT:
            // This id is given only to wclClientConnectMessage.
            wclClientConnectMessage MessageConn = (wclClientConnectMessage)Message;
            // Check the error code
            Monitor.Enter(this.CS);
            // A connect result that arrives after Disconnect has moved the state away from
            // csConnecting is ignored.
            if (this.FState==wclClientState.csConnecting)
            {
              // On error, InternalDisconnect runs with CS held. Monitor is reentrant, so its own
              // lock succeeds, and the error goes to OnConnect because the state was csConnecting.
              if (MessageConn.Error == wclCommon.wclErrors.WCL_E_SUCCESS)
              {
                this.FState = wclClientState.csConnected;
                // Lets the connection thread move on to HalCommunicate.
                this.FConnectedEvent.SetEvent();
                // The lock is released while the OnConnect handler runs.
                Monitor.Exit(this.CS);
                this.DoConnect(wclCommon.wclErrors.WCL_E_SUCCESS);
                // Re-entered so the Exit below stays balanced.
                Monitor.Enter(this.CS);
              }
              else
                this.InternalDisconnect(MessageConn.Error);
            }
            Monitor.Exit(this.CS);

            break;

          case wclConnectionMessage.WCL_MSG_ID_CONNECTION_CLIENT_DISCONNECT:
            // Close the client connection
            this.InternalDisconnect(((wclClientDisconnectMessage)Message).Reason);

            break;
        }
      }
    }
    /** Client connect action is completed.
      @param Error Result of the connect action. */
    protected virtual void DoConnect(int Error)
    {
      if (this.OnConnect != null)
        this.OnConnect(this, Error);
    }
    /** Client disconnect (connection is aborted).
      @param Reason Result of the disconnect action. */
    protected virtual void DoDisconnect(int Reason)
    {
      if (this.OnDisconnect != null)
        this.OnDisconnect(this, Reason);
    }
    /// <summary>
    /// Perform connection activity after successful connecting.
    /// <para>Default implementation waits only for closing of this connection.</para>
    /// <para>This callback is executed in separated connection's thread and is used for performing any background activity.</para>
    /// </summary>
    /// <param name="Event">The event is signaled when connection should be closed.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    protected virtual int HalCommunicate(wclSync.wclEvent Event)
    {
      // Blocks until a disconnect is requested. The thread then goes on to HalDisconnect.
      Event.WaitOne();
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }
    /** Connect to the server.
      @param Event Signal this event to abort the connection.
      @return Zero if successful, an error code otherwise. */
    protected abstract int HalConnect(wclSync.wclEvent Event);
    /** Close the connection to the server.
      @return Zero if successful, an error code otherwise. */
    protected abstract int HalDisconnect();

    /** Class constructor. */
    public wclClientConnection()
    {
      this.FState = wclClientState.csDisconnected;

      // Matches the default of Connect's Timeout parameter.
      this.FTimeout = 10000;
      this.FConnectedEvent = null;
      this.FDisconnectEvent = null;
      this.FThread = null;

      this.OnConnect = null;
      this.OnDisconnect = null;
    }
    /** Class destructor. */
    ~wclClientConnection()
    {
      this.Disconnect();
    }

    /** Opens a client connection.<br>
      <b>Connect</b> tries to open a client connection and store all necessary information for its normal work.
      @param MessageProcessing A method that defines how to process incoming messages.
      @param Timeout Connection timeout in ms. The default value is 10000. Use wclDefaultTimeout for infinitive timeout.
      @return Zero if successful, an error code otherwise.
      @include ClientTCPConnecting.txt */
    public int Connect(wclCommon.wclMessageProcessingMethod MessageProcessing, uint Timeout = 10000)
    {
      // A zero timeout is rejected with an error code.
      if (Timeout == 0)
        return wclCommon.wclErrors.WCL_E_INVALID_ARGUMENT;

      lock(this.CS)
      {
        // Only a disconnected client may connect. csPreparing reserves the object, so a concurrent
        // Connect fails here.
        if (this.FState != wclClientState.csDisconnected)
          return wclConnectionErrors.WCL_E_CONNECTION_ACTIVE;

        this.FState = wclClientState.csPreparing;
      }

      // The receiver is opened before the thread exists, so the thread's first Post has a target.
      int Res = this.Receiver.Open(MessageProcessing);
      if (Res == wclCommon.wclErrors.WCL_E_SUCCESS)
      {
        this.FDisconnectEvent = wclManualResetEvent.Create();
        if (this.FDisconnectEvent == null)
          Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_TERMINATE_EVENT;
        else
        {
          this.FConnectedEvent = wclManualResetEvent.Create();
          if (this.FConnectedEvent == null)
          {
            Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_CONNECTION_COMPLETE_EVENT;
          }
          else
          {
            this.FTimeout = Timeout;
            // The thread is started by ResumeThread below, only after the state is csConnecting.
            this.FThread = wclCommon.wclThreads.CreateThread(this.CommunicationThread, true);
            if (this.FThread == null)
            {
              // Only the connected event is freed here. The disconnect event is freed by the
              // shared failure path below.
              this.FConnectedEvent.Dispose(); this.FConnectedEvent = null;
              Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_START_COMMUNICATION;
            }
            else
            {
              lock (this.CS)
              {
                // The state is set before the thread runs, so its connect message always finds
                // csConnecting unless Disconnect intervened.
                this.FState = wclClientState.csConnecting;
                wclCommon.wclThreads.ResumeThread(this.FThread);
              }
            }
          }

          // Failure cleanup runs in reverse order of creation: events first, then the receiver,
          // then the state.
          if (Res != wclCommon.wclErrors.WCL_E_SUCCESS)
          {
            this.FDisconnectEvent.Dispose();
            this.FDisconnectEvent = null;
          }
        }
        if (Res != wclCommon.wclErrors.WCL_E_SUCCESS)
        {
          this.Receiver.Close();
        }
      }

      // Every failure returns the state to csDisconnected, so Connect can be retried.
      if (Res != wclCommon.wclErrors.WCL_E_SUCCESS)
      {
        lock(this.CS)
        {
          this.FState = wclClientState.csDisconnected;
        }
      }

      return Res;
    }
    /** Closes the client connection.<br>
      @return Zero if successful, an error code otherwise. */
    public int Disconnect()
    {
      // The check and InternalDisconnect share this lock. InternalDisconnect locks CS again, which
      // Monitor allows.
      lock(this.CS)
      {
        if ((this.FState != wclClientState.csConnecting) &&
            (this.FState != wclClientState.csConnected))
          return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        // If still connecting, this reaches OnConnect with a non-zero code, not success.
        this.InternalDisconnect(wclCommon.wclErrors.WCL_E_SUCCESS);
        return wclCommon.wclErrors.WCL_E_SUCCESS;
      }
    }
  }

  /** Base class for client based connections which require creating a thread for maintaining the connection. */
  public abstract class wclClientDataConnection : wclClientConnection
  {
    /** Data receive event handler. */
    public event wclConnectionDataEvent OnData;

    /// <summary>
    /// Internal so processors can attach and detach themselves in their constructor and Free.
    /// </summary>
    internal wclCustomClientDataProcessor FProcessor;

    /// <summary>
    /// Retrieves a current size of read buffer.
    /// </summary>
    /// <param name="Size">Current size of read buffer.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    public int GetReadBufferSize(out uint Size)
    {
      Size = 0;
      // All buffer and write calls require csConnected. Otherwise Size stays 0 and an error code
      // is returned.
      if (this.State != wclClientState.csConnected)
        return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
      return this.HalGetReadBufferSize(out Size);
    }
    /// <summary>
    /// Retrieves a current size of write buffer.
    /// </summary>
    /// <param name="Size">Current size of write buffer.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    public int GetWriteBufferSize(out uint Size)
    {
      Size = 0;
      if (this.State != wclClientState.csConnected)
        return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
      return this.HalGetWriteBufferSize(out Size);
    }
    /// <summary>
    /// Sets a new size of read buffer.
    /// </summary>
    /// <param name="Size">New size of read buffer.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    public int SetReadBufferSize(uint Size)
    {
      if (this.State != wclClientState.csConnected)
        return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
      return this.HalSetReadBufferSize(Size);
    }
    /// <summary>
    /// Sets a new size of write buffer.
    /// </summary>
    /// <param name="Size">New size of write buffer.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    public int SetWriteBufferSize(uint Size)
    {
      if (this.State != wclClientState.csConnected)
        return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
      return this.HalSetWriteBufferSize(Size);
    }
    /// <summary>
    /// Writes data on the connection.
    /// </summary>
    /// <param name="Data">Data for writing.</param>
    /// <param name="Written">How many bytes were written.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    public int Write(byte[] Data, out uint Written)
    {
      Written = 0;

      if (this.State != wclClientState.csConnected)
        return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
      // Null or empty data is rejected before reaching HalWrite.
      if ((Data == null) || (Data.Length == 0))
        return wclCommon.wclErrors.WCL_E_INVALID_ARGUMENT;
      return this.HalWrite(Data, out Written);
    }
    /// <summary>
    /// Returns a data processor of the client.
    /// </summary>
    public wclCustomClientDataProcessor Processor { get { return this.FProcessor; } }
    
    /// <summary>
    /// Class constructor.
    /// </summary>
    public wclClientDataConnection()
    {
      this.OnData = null;

      this.FProcessor = null;
    }

    /// <summary>
    /// Allocates a buffer for reading data.
    /// </summary>
    /// <param name="Buffer">For returns a pointer to allocated buffer.</param>
    /// <param name="Size">For returns the allocated buffer size.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    protected int AllocateReadBuffer(ref IntPtr Buffer, ref uint Size)
    {
      // Buffer and Size describe the caller's current buffer. It is reallocated only when the
      // connection's size differs; otherwise it is reused.
      uint BufSize;
      
      int Res = this.GetReadBufferSize(out BufSize);
      if (Res != wclCommon.wclErrors.WCL_E_SUCCESS)
        return Res;

      // A reported size of 0 falls back to 1024 bytes. For example, a caller holding a 1024-byte
      // buffer keeps it.
      if (BufSize == 0)
        BufSize = 1024;

      if (BufSize != Size)
      {
        Size = BufSize;
        // Buffer must be IntPtr.Zero or a buffer this method returned earlier, since it is freed
        // with FreeHGlobal.
        if (Buffer != IntPtr.Zero)
          System.Runtime.InteropServices.Marshal.FreeHGlobal(Buffer);

        Buffer = wclCommon.wclHelpers.AllocHGlobal((int)Size);
        if (Buffer == IntPtr.Zero)
        {
          // Size becomes 0 while Buffer is IntPtr.Zero, so the next call allocates again.
          Size = 0;
          return wclCommon.wclErrors.WCL_E_OUTOFMEMORY;
        }
      }
      // The buffer is cleared on every call, including when it is reused.
      wclCommon.wclHelpers.ZeroHGlobal(Buffer, (int)Size);

      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }
    /// <summary>
    /// Signals that data had been received.<br>
    /// It is used in derived classes for notifying client about receiving a new data.
    /// </summary>
    /// <param name="Data">The received data.</param>
    protected void NotifyDataReceived(byte[] Data)
    {
      // The message constructor throws on null or empty data.
      wclConnectionDataMessage Msg = new wclConnectionDataMessage(Data);
      this.Receiver.Post(Msg, false); Msg.Release();
    }
    /** Processed data messages.
      @param Message Message being processed. */
    protected override void MessageReceived(wclCommon.wclMessage Message)
    {
      base.MessageReceived(Message);

      if ((Message.Category == wclCommon.wclMessageCategory.Connection) &&
        (Message.Id == wclConnectionMessage.WCL_MSG_ID_CONNECTION_DATA))
      {
        // Data that arrives once the state has left csConnected is dropped.
        if (this.State == wclClientState.csConnected)
        {
          wclConnectionDataMessage MessageData = (wclConnectionDataMessage)Message;
          // With a processor attached, OnData is not raised here; the processor receives the data
          // instead.
          if (this.FProcessor != null)
            this.FProcessor.ProcessData(MessageData.Data);
          else
            this.DoData(MessageData.Data);
        }
      }
    }
    /** Client reported that there is additional data read from the connection.
      @param Data Additional data. */
    protected virtual void DoData(byte[] Data)
    {
      if (this.OnData != null)
        this.OnData(this, Data);
    }
    /** Retrieves the current size of a read buffer.
      @param Size For returns the size of the internal read buffer.
      @return Zero if successful, an error code otherwise. */
    protected abstract int HalGetReadBufferSize(out uint Size);
    /** Retrieves the current size of a write buffer.
      @param Size For returns the size of the internal write buffer.
      @return Zero if successful, an error code otherwise. */
    protected abstract int HalGetWriteBufferSize(out uint Size);
    /** Sets a new size for a read buffer.
      @param Size New read buffer size.
      @return Zero if successful, an error code otherwise. */
    protected abstract int HalSetReadBufferSize(uint Size);
    /** Sets a new size for a write buffer.
      @param Size New write buffer size.
      @return Zero if successful, an error code otherwise. */
    protected abstract int HalSetWriteBufferSize(uint Size);
    /** Send any data over the connection.
      @param Data Data for writing.
      @param Written For returns the actual count written on the connection.
      @return Zero if successful, an error code otherwise. */
    protected abstract int HalWrite(byte[] Data, out uint Written);
  }
}
