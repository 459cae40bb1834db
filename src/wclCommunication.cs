/*
 * Runs the server side of a connection framework. A server starts a communication thread that
 * prepares and then listens, and incoming connections become client objects that are created on
 * the server's message receiver. CreateNewClientConnection posts an accept request to that
 * receiver and blocks until MessageReceived has created and accepted the client, or until the
 * server closes. Each accepted client runs its own communication thread and posts its disconnect
 * and its received data back as messages. It removes itself from the server's client list when it
 * disconnects, and the server re-raises each client event as its own.
 */
namespace wclCommunication {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using wclCommon;
    using wclSync;
    /// <summary>
    /// Abstract listening server. Subclasses supply HalPrepare, HalListen, HalClose and
    /// HalCreateClient, and this class manages the thread, the state and the list of accepted
    /// clients around them.
    /// </summary>
    public abstract class wclServerConnection : wclCommunication.wclCustomConnection {
        /// <summary>
        /// Internal so that a client's InternalDisconnect can remove itself from this list. Clients
        /// are added only after Accept returns success.
        /// </summary>
        internal System.Collections.Generic.List<wclCommunication.wclServerClientConnection> FClients;
        
        /// <summary>
        /// Moves ssClosed → ssPreparing → ssListening → ssClosing → ssClosed. If Listen fails
        /// during preparation, it drops straight back to ssClosed.
        /// </summary>
        private wclCommunication.wclServerState FState;
        
        /// <summary>
        /// Created in Listen and set in InternalClose. Both HalListen and any
        /// CreateNewClientConnection wait watch this one event, so setting it releases them all.
        /// </summary>
        private wclSync.wclManualResetEvent FCloseEvent;
        
        private System.Threading.Thread FThread;
        
        /// <summary>
        /// Exists only while Listen runs. It lets Listen block until the thread has reported the
        /// HalPrepare result.
        /// </summary>
        private wclSync.wclManualResetEvent FThreadInitDoneEvent;
        
        /// <summary>
        /// Written by the communication thread before it signals FThreadInitDoneEvent, so Listen
        /// reads a settled value after WaitOne.
        /// </summary>
        private int FThreadInitResult;
        
        /// <summary>
        /// Handler attached to every accepted client in SetClientEvents. It forwards the client's
        /// connect event to this server's OnConnect, with the client as the argument.
        /// </summary>
        private void ClientConnect(object Sender, int Error) {
            this.DoConnect(((wclCommunication.wclServerClientConnection)(Sender)), Error);
        }
        
        private void ClientDisconnect(object Sender, int Reason) {
            this.DoDisconnect(((wclCommunication.wclServerClientConnection)(Sender)), Reason);
        }
        
        /// <summary>
        /// Stores the HalPrepare result before signalling, so the waiting Listen call can read it.
        /// HalListen and HalClose run only when preparation succeeded, and HalClose runs only after
        /// HalListen has returned.
        /// </summary>
        private void CommunicationThread() {
            this.FThreadInitResult = this.HalPrepare();
            this.FThreadInitDoneEvent.SetEvent();
            if ((this.FThreadInitResult == wclErrors.WCL_E_SUCCESS)) {
                this.HalListen(this.FCloseEvent);
                this.HalClose();
            }
        }
        
        /// <summary>
        /// Setting ssClosing first makes any later accept request answer
        /// WCL_E_CONNECTION_NOT_ACTIVE and makes data from clients stop reaching OnData. Clients
        /// are disconnected before the close event is set, and the event is disposed only after the
        /// thread has been closed. Reason is passed unchanged to OnClosed.
        /// </summary>
        protected void InternalClose(int Reason) {
            this.FState = wclCommunication.wclServerState.ssClosing;
            this.Receiver.Close();
            // Each Disconnect call reaches InternalDisconnect, which removes that client from
            // FClients. That removal is what shrinks Count and lets this loop end.
            for (; (this.FClients.Count > 0); ) {
                this.FClients[0].Disconnect();
            }
            this.FCloseEvent.SetEvent();
            wclThreads.CloseThread(ref this.FThread);
            this.FCloseEvent.Dispose();
            this.FCloseEvent = null;
            this.FState = wclCommunication.wclServerState.ssClosed;
            this.DoClosed(Reason);
        }
        
        protected abstract int HalListen(wclSync.wclEvent Event);
        
        protected abstract int HalClose();
        
        protected abstract wclCommunication.wclServerClientConnection HalCreateClient();
        
        protected abstract int HalPrepare();
        
        /// <summary>
        /// Blocks the caller until the receiver has handled the accept request. Params travels
        /// inside the message to client.Accept. The wait watches two events: index 0 is the
        /// per-request accepted event and index 1 is FCloseEvent. For example, if Close runs during
        /// the wait, FCloseEvent is set, WaitAny returns 1 and the result is
        /// WCL_E_CONNECTION_CLOSED. If Post fails, its error code is returned without any wait.
        /// </summary>
        protected int CreateNewClientConnection(object Params) {
            wclSync.wclManualResetEvent accepted = wclManualResetEvent.Create();
            if ((accepted == null)) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_INIT_EVENT;
            }
            wclCommunication.wclClientConnectionAcceptMessage.ResultWrapper wrapper = new wclCommunication.wclClientConnectionAcceptMessage.ResultWrapper();
            // Starts as success. MessageReceived overwrites it through SetRes with the real accept
            // result, and that value is read only when the accepted event wins the wait.
            wrapper.Result = wclErrors.WCL_E_SUCCESS;
            wclSync.wclWaitableSyncObject[] events = new wclSync.wclWaitableSyncObject[] {
                    accepted,
                    this.FCloseEvent};
            wclCommunication.wclClientConnectionAcceptMessage message = new wclCommunication.wclClientConnectionAcceptMessage(accepted, wrapper, Params);
            int result = this.Receiver.Post(message, false);
            if ((result == wclErrors.WCL_E_SUCCESS)) {
                uint waitRes = wclWaitableSyncObject.WaitAny(events);
                switch (waitRes) {
                    case 0:
                        result = wrapper.Result;
                        break;
                    case 1:
                        result = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
                        break;
                    default:
                        result = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNEXPECTED;
                        break;
                }
            }
            // Released on every path, including a failed Post and a wake-up by the close event.
            message.Release();
            return result;
        }
        
        protected override void MessageReceived(wclCommon.wclMessage Message) {
            base.MessageReceived(Message);
            // The accept request is posted by CreateNewClientConnection. SetRes is always called
            // at the end, even on failure, so the thread waiting in CreateNewClientConnection is
            // released.
            if (((Message.Category == wclCommon.wclMessageCategory.Connection) && (Message.Id == wclCommunication.wclConnectionMessage.WCL_MSG_ID_CONNECTION_CLIENT_ACCEPT))) {
                int res = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_OR_INIT_CLIENT;
                // A request still queued when Close begins, or one that arrives outside
                // ssListening, is refused here without creating a client.
                if ((this.State != wclCommunication.wclServerState.ssListening)) {
                    res = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
                }
                else {
                    // A null from HalCreateClient is reported as
                    // WCL_E_CONNECTION_UNABLE_FIND_CLIENT_CLASS.
                    wclCommunication.wclServerClientConnection client = this.HalCreateClient();
                    if ((client != null)) {
                        // Events are wired before Accept, because Accept itself raises OnConnect.
                        // As a result, the server's OnConnect fires while the new client is not
                        // yet in FClients or ClientsCount.
                        this.SetClientEvents(client);
                        // An exception from Accept is swallowed. res then keeps its starting value
                        // WCL_E_CONNECTION_UNABLE_CREATE_OR_INIT_CLIENT, the client is not added
                        // to the list, and a client that was already started is disconnected.
                        try {
                            res = client.Accept(this, ((wclCommunication.wclClientConnectionAcceptMessage)(Message)).Params);
                        }
                        catch {
                            client.Disconnect();
                        }
                        if ((res == wclErrors.WCL_E_SUCCESS)) {
                            this.FClients.Add(client);
                        }
                    }
                    else {
                        res = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_FIND_CLIENT_CLASS;
                    }
                }
                ((wclCommunication.wclClientConnectionAcceptMessage)(Message)).SetRes(res);
            }
        }
        
        /// <summary>
        /// The OnClosed event of the server uses the client disconnect delegate type, so handlers
        /// receive only the sender and the reason code.
        /// </summary>
        protected virtual void DoClosed(int Reason) {
            if ((this.OnClosed != null)) {
                this.OnClosed(this, Reason);
            }
        }
        
        protected virtual void DoConnect(wclCommunication.wclServerClientConnection Client, int Error) {
            if ((this.OnConnect != null)) {
                this.OnConnect(this, Client, Error);
            }
        }
        
        protected virtual void DoDisconnect(wclCommunication.wclServerClientConnection Client, int Reason) {
            if ((this.OnDisconnect != null)) {
                this.OnDisconnect(this, Client, Reason);
            }
        }
        
        protected virtual void DoListen() {
            if ((this.OnListen != null)) {
                this.OnListen(this, System.EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Virtual so that derived servers can hook more client events. They should call the base
        /// first so connect and disconnect stay forwarded.
        /// </summary>
        protected virtual void SetClientEvents(wclCommunication.wclServerClientConnection Client) {
            Client.OnConnect += this.ClientConnect;
            Client.OnDisconnect += this.ClientDisconnect;
        }
        
        public wclServerConnection() {
            this.FClients = new System.Collections.Generic.List<wclCommunication.wclServerClientConnection>();
            this.FState = wclCommunication.wclServerState.ssClosed;
            this.FCloseEvent = null;
            this.FThread = null;
            this.FThreadInitDoneEvent = null;
            this.FThreadInitResult = wclErrors.WCL_E_SUCCESS;
            this.OnClosed = null;
            this.OnConnect = null;
            this.OnDisconnect = null;
            this.OnListen = null;
        }
        
        /// <summary>
        /// Finalizer. Close acts only when the server is still listening, and the client list is
        /// cleared either way.
        /// </summary>
        ~wclServerConnection() {
            this.Close();
            this.FClients.Clear();
            this.FClients = null;
        }
        
        /// <summary>
        /// Works only from ssListening. During ssClosed, ssPreparing or ssClosing it returns
        /// WCL_E_CONNECTION_CLOSED and changes nothing. A user-initiated close always reports
        /// WCL_E_SUCCESS as the reason to OnClosed.
        /// </summary>
        public int Close() {
            if ((this.FState != wclCommunication.wclServerState.ssListening)) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
            }
            this.InternalClose(wclErrors.WCL_E_SUCCESS);
            return wclErrors.WCL_E_SUCCESS;
        }
        
        /// <summary>
        /// Any state other than ssClosed is refused with WCL_E_CONNECTION_ACTIVE. Setup runs in
        /// this order: receiver, close event, init event, thread. Each failure undoes what came
        /// before, and the state returns to ssClosed. For example, if HalPrepare returns an error
        /// code E, the thread skips HalListen, Listen returns E, disposes the close event, closes
        /// the receiver and leaves the state at ssClosed.
        /// </summary>
        public int Listen(wclCommon.wclMessageProcessingMethod MessageProcessing) {
            if ((this.FState != wclCommunication.wclServerState.ssClosed)) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_ACTIVE;
            }
            this.FState = wclCommunication.wclServerState.ssPreparing;
            int result = this.Receiver.Open(MessageProcessing);
            if ((result == wclErrors.WCL_E_SUCCESS)) {
                this.FCloseEvent = wclManualResetEvent.Create();
                if ((this.FCloseEvent == null)) {
                    result = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_TERMINATE_EVENT;
                }
                else {
                    this.FThreadInitResult = wclErrors.WCL_E_SUCCESS;
                    this.FThreadInitDoneEvent = wclManualResetEvent.Create();
                    if ((this.FThreadInitDoneEvent == null)) {
                        result = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_INIT_EVENT;
                    }
                    else {
                        this.FThread = wclThreads.CreateThread(this.CommunicationThread);
                        if ((this.FThread == null)) {
                            result = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_START_COMMUNICATION;
                        }
                        else {
                            // Waits for HalPrepare on the new thread. OnListen fires here, on the
                            // calling thread, before Listen returns success.
                            this.FThreadInitDoneEvent.WaitOne();
                            if ((this.FThreadInitResult == wclErrors.WCL_E_SUCCESS)) {
                                this.FState = wclCommunication.wclServerState.ssListening;
                                this.DoListen();
                            }
                            result = this.FThreadInitResult;
                        }
                        // The init event is discarded on both the success and failure paths, since
                        // it is needed only for this one handshake.
                        this.FThreadInitDoneEvent.Dispose();
                        this.FThreadInitDoneEvent = null;
                    }
                    if ((result != wclErrors.WCL_E_SUCCESS)) {
                        this.FCloseEvent.Dispose();
                        this.FCloseEvent = null;
                    }
                }
                if ((result != wclErrors.WCL_E_SUCCESS)) {
                    this.Receiver.Close();
                }
            }
            if ((result != wclErrors.WCL_E_SUCCESS)) {
                this.FState = wclCommunication.wclServerState.ssClosed;
            }
            return result;
        }
        
        /// <summary>
        /// Out-of-range indexes return null instead of throwing. For example, with 2 clients,
        /// indexes 0 and 1 are valid and 2 or -1 give null.
        /// </summary>
        public wclCommunication.wclServerClientConnection this[int Index] {
            get {
                if ((Index < 0) 
                            || (Index > (this.FClients.Count - 1))) {
                    return null;
                }
                return this.FClients[Index];
            }
        }
        
        public int ClientsCount {
            get {
                return this.FClients.Count;
            }
        }
        
        public wclCommunication.wclServerState State {
            get {
                return this.FState;
            }
        }
        
        public event wclCommunication.wclClientConnectionDisconnectEvent OnClosed;
        
        public event wclCommunication.wclServerConnectionConnectEvent OnConnect;
        
        public event wclCommunication.wclServerConnectionDisconnectEvent OnDisconnect;
        
        public event System.EventHandler OnListen;
    }
    
    /// <summary>
    /// Abstract accepted connection. Subclasses supply HalAccept and HalDisconnect, and may
    /// override HalCommunicate. It lives from Accept until InternalDisconnect, and it owns one
    /// communication thread and one receiver.
    /// </summary>
    public abstract class wclServerClientConnection : wclCommunication.wclCustomConnection {
        /// <summary>
        /// True from construction until Accept succeeds, and true again once disconnect starts.
        /// This flag guards InternalDisconnect against running twice.
        /// </summary>
        private bool FDisconnected;
        
        private wclCommunication.wclServerConnection FServer;
        
        private object FParams;
        
        /// <summary>
        /// Set by InternalDisconnect to end HalCommunicate. It is disposed after the thread is
        /// closed.
        /// </summary>
        private wclSync.wclManualResetEvent FDisconnectEvent;
        
        private System.Threading.Thread FThread;
        
        private wclSync.wclManualResetEvent FThreadInitDoneEvent;
        
        private int FThreadInitResult;
        
        /// <summary>
        /// Mirrors the server thread. The HalAccept result is published before signalling, and
        /// HalDisconnect runs only after a successful accept and after HalCommunicate returns.
        /// </summary>
        private void CommunicationThread() {
            this.FThreadInitResult = this.HalAccept();
            this.FThreadInitDoneEvent.SetEvent();
            if ((this.FThreadInitResult == wclErrors.WCL_E_SUCCESS)) {
                this.HalCommunicate(this.FDisconnectEvent);
                this.HalDisconnect();
            }
        }
        
        /// <summary>
        /// The flag is set first, so a queued disconnect message that arrives after a user
        /// Disconnect does nothing. The client leaves the server list before DoDisconnect, so the
        /// server's OnDisconnect handler already sees the reduced ClientsCount. Reason is
        /// WCL_E_SUCCESS for a user Disconnect, or the value given to NotifyClosed.
        /// </summary>
        private void InternalDisconnect(int Reason) {
            if (!this.FDisconnected) {
                this.FDisconnected = true;
                this.Receiver.Close();
                this.FDisconnectEvent.SetEvent();
                wclThreads.CloseThread(ref this.FThread);
                this.FDisconnectEvent.Dispose();
                this.FDisconnectEvent = null;
                int pos = this.FServer.FClients.IndexOf(this);
                if ((pos > -1)) {
                    this.FServer.FClients.RemoveAt(pos);
                }
                this.DoDisconnect(Reason);
            }
        }
        
        /// <summary>
        /// Disconnection is posted as a message, so InternalDisconnect runs on the receiver
        /// thread and not on the communication thread that CloseThread waits for.
        /// </summary>
        protected void NotifyClosed(int Reason) {
            wclCommunication.wclClientDisconnectMessage message = new wclCommunication.wclClientDisconnectMessage(Reason);
            this.Receiver.Post(message, false);
            message.Release();
        }
        
        /// <summary>
        /// Handles the disconnect message posted by NotifyClosed and passes its Reason on to
        /// InternalDisconnect.
        /// </summary>
        protected override void MessageReceived(wclCommon.wclMessage Message) {
            base.MessageReceived(Message);
            if (((Message.Category == wclCommon.wclMessageCategory.Connection) 
                        && (Message.Id == wclCommunication.wclConnectionMessage.WCL_MSG_ID_CONNECTION_CLIENT_DISCONNECT))) {
                this.InternalDisconnect(((wclCommunication.wclClientDisconnectMessage)(Message)).Reason);
            }
        }
        
        protected virtual void DoConnect(int Error) {
            if ((this.OnConnect != null)) {
                this.OnConnect(this, Error);
            }
        }
        
        protected virtual void DoDisconnect(int Reason) {
            if ((this.OnDisconnect != null)) {
                this.OnDisconnect(this, Reason);
            }
        }
        
        /// <summary>
        /// Called by the server from its message handling. The receiver opens with the server's
        /// MessageProcessing. OnConnect fires before Accept returns success, and any failure marks
        /// the client disconnected again. A null Server returns WCL_E_INVALID_ARGUMENT before any
        /// field changes.
        /// </summary>
        internal virtual int Accept(wclCommunication.wclServerConnection Server, object Params) {
            if ((Server == null)) {
                return wclCommon.wclErrors.WCL_E_INVALID_ARGUMENT;
            }
            this.FDisconnected = false;
            this.FServer = Server;
            this.FParams = Params;
            int result = this.Receiver.Open(this.FServer.MessageProcessing);
            if ((result == wclErrors.WCL_E_SUCCESS)) {
                this.FDisconnectEvent = wclManualResetEvent.Create();
                if ((this.FDisconnectEvent == null)) {
                    result = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_TERMINATE_EVENT;
                }
                else {
                    this.FThreadInitResult = wclErrors.WCL_E_SUCCESS;
                    this.FThreadInitDoneEvent = wclManualResetEvent.Create();
                    if ((this.FThreadInitDoneEvent == null)) {
                        result = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_INIT_EVENT;
                    }
                    else {
                        this.FThread = wclThreads.CreateThread(this.CommunicationThread);
                        if ((this.FThread == null)) {
                            result = wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_UNABLE_START_COMMUNICATION;
                        }
                        else {
                            // Blocks until HalAccept on the new thread has reported its result.
                            this.FThreadInitDoneEvent.WaitOne();
                            if ((this.FThreadInitResult == wclErrors.WCL_E_SUCCESS)) {
                                this.DoConnect(wclErrors.WCL_E_SUCCESS);
                            }
                            result = this.FThreadInitResult;
                        }
                        this.FThreadInitDoneEvent.Dispose();
                        this.FThreadInitDoneEvent = null;
                    }
                    if ((result != wclErrors.WCL_E_SUCCESS)) {
                        this.FDisconnectEvent.Dispose();
                        this.FDisconnectEvent = null;
                    }
                }
                if ((result != wclErrors.WCL_E_SUCCESS)) {
                    this.Receiver.Close();
                }
            }
            if ((result != wclErrors.WCL_E_SUCCESS)) {
                this.FDisconnected = true;
            }
            return result;
        }
        
        /// <summary>
        /// The default does no I/O. It waits until InternalDisconnect sets Event and then returns,
        /// after which the thread calls HalDisconnect. An override must also return once Event is
        /// set so the thread can finish.
        /// </summary>
        protected virtual int HalCommunicate(wclSync.wclEvent Event) {
            Event.WaitOne();
            return wclErrors.WCL_E_SUCCESS;
        }
        
        protected bool Disconnected {
            get {
                return this.FDisconnected;
            }
        }
        
        /// <summary>
        /// The object given to CreateNewClientConnection, kept for subclasses to read during
        /// HalAccept and afterwards.
        /// </summary>
        protected object Params {
            get {
                return this.FParams;
            }
        }
        
        public wclServerClientConnection() {
            this.FParams = null;
            this.FServer = null;
            this.FDisconnected = true;
            this.FDisconnectEvent = null;
            this.FThread = null;
            this.FThreadInitDoneEvent = null;
            this.FThreadInitResult = wclErrors.WCL_E_SUCCESS;
            this.OnConnect = null;
            this.OnDisconnect = null;
        }
        
        /// <summary>
        /// Finalizer. Disconnect returns early for a client that was never accepted or has already
        /// disconnected.
        /// </summary>
        ~wclServerClientConnection() {
            this.Disconnect();
            this.FParams = null;
        }
        
        /// <summary>
        /// Returns WCL_E_CONNECTION_CLOSED for a client that is already disconnected or never
        /// accepted. Otherwise it disconnects at once with reason WCL_E_SUCCESS.
        /// </summary>
        public int Disconnect() {
            if (this.FDisconnected) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
            }
            this.InternalDisconnect(wclErrors.WCL_E_SUCCESS);
            return wclErrors.WCL_E_SUCCESS;
        }
        
        public wclCommunication.wclServerConnection Server {
            get {
                return this.FServer;
            }
        }
        
        public event wclCommunication.wclClientConnectionConnectEvent OnConnect;
        
        public event wclCommunication.wclClientConnectionDisconnectEvent OnDisconnect;
        
        protected abstract int HalAccept();
        
        protected abstract int HalDisconnect();
    }
    
    /// <summary>
    /// Accepted connection that carries bytes. Received data is posted to the receiver and then
    /// goes to a processor if one is set, or to OnData otherwise. Writes and buffer sizing pass
    /// through to Hal methods only while the client is connected.
    /// </summary>
    public abstract class wclServerClientDataConnection : wclCommunication.wclServerClientConnection {
        
        /// <summary>
        /// Internal with a read-only property. When it is not null, MessageReceived passes data to
        /// it instead of raising OnData.
        /// </summary>
        internal wclCommunication.wclCustomServerClientDataProcessor FProcessor;
        
        /// <summary>
        /// Reuses the caller's buffer while the reported read size stays the same, and reallocates
        /// it whenever the size changes. For example, with Buffer zero and Size 0, a reported size
        /// of 0 becomes 1024, so 1024 bytes are allocated and Size becomes 1024. The next call with
        /// the same report only zeroes the buffer. The caller keeps ownership of Buffer between
        /// calls.
        /// </summary>
        protected int AllocateReadBuffer(ref System.IntPtr Buffer, ref uint Size) {
            uint realSize;
            int hr = this.GetReadBufferSize(out realSize);
            // A size query failure, such as WCL_E_CONNECTION_NOT_ACTIVE after disconnect, returns
            // before Buffer or Size is touched.
            if ((hr != wclCommon.wclErrors.WCL_E_SUCCESS)) {
                return hr;
            }
            if ((realSize == 0)) {
                realSize = 1024;
            }
            if ((realSize != Size)) {
                Size = realSize;
                if ((Buffer != System.IntPtr.Zero)) {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Buffer);
                }
                Buffer = wclCommon.wclHelpers.AllocHGlobal(((int)(Size)));
                // On allocation failure the old buffer has already been freed. Size is set to 0 so
                // that the next call allocates afresh.
                if ((Buffer == System.IntPtr.Zero)) {
                    Size = 0;
                    return wclCommon.wclErrors.WCL_E_OUTOFMEMORY;
                }
            }
            wclCommon.wclHelpers.ZeroHGlobal(Buffer, ((int)(Size)));
            return wclCommon.wclErrors.WCL_E_SUCCESS;
        }
        
        /// <summary>
        /// Posting moves OnData or the processor call off the communication thread and onto the
        /// receiver's message processing.
        /// </summary>
        protected void NotifyDataReceived(byte[] Data) {
            wclCommunication.wclConnectionDataMessage message = new wclCommunication.wclConnectionDataMessage(Data);
            this.Receiver.Post(message, false);
            message.Release();
        }
        
        /// <summary>
        /// Data that is still queued after the client has disconnected is dropped. When a processor
        /// is set it takes the data, and OnData does not fire.
        /// </summary>
        protected override void MessageReceived(wclCommon.wclMessage Message) {
            base.MessageReceived(Message);
            if (((Message.Category == wclCommon.wclMessageCategory.Connection) 
                        && ((Message.Id == wclCommunication.wclConnectionMessage.WCL_MSG_ID_CONNECTION_DATA) 
                        && !this.Disconnected))) {
                wclCommunication.wclConnectionDataMessage dataMessage = ((wclCommunication.wclConnectionDataMessage)(Message));
                if ((this.FProcessor != null)) {
                    this.FProcessor.ProcessData(dataMessage.Data);
                }
                else {
                    this.DoData(dataMessage.Data);
                }
            }
        }
        
        /// <summary>
        /// Data clients accept only data servers. Any other server type returns
        /// WCL_E_INVALID_ARGUMENT, and nothing is opened.
        /// </summary>
        internal override int Accept(wclCommunication.wclServerConnection Server, object Params) {
            if (!(Server is wclCommunication.wclServerDataConnection)) {
                return wclCommon.wclErrors.WCL_E_INVALID_ARGUMENT;
            }
            return base.Accept(Server, Params);
        }
        
        protected virtual void DoData(byte[] Data) {
            if ((this.OnData != null)) {
                this.OnData(this, Data);
            }
        }
        
        public wclServerClientDataConnection() {
            this.FProcessor = null;
            this.OnData = null;
        }
        
        /// <summary>
        /// Size is set to 0 before the state check, so callers see 0 whenever the call fails
        /// because the client is disconnected.
        /// </summary>
        public int GetReadBufferSize(out uint Size) {
            Size = 0;
            if (this.Disconnected) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }
            return this.HalGetReadBufferSize(out Size);
        }
        
        public int GetWriteBufferSize(out uint Size) {
            Size = 0;
            if (this.Disconnected) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }
            return this.HalGetWriteBufferSize(out Size);
        }
        
        public int SetReadBufferSize(uint Size) {
            if (this.Disconnected) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }
            return this.HalSetReadBufferSize(Size);
        }
        
        public int SetWriteBufferSize(uint Size) {
            if (this.Disconnected) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }
            return this.HalSetWriteBufferSize(Size);
        }
        
        /// <summary>
        /// The disconnect check comes before argument checks, so a disconnected client returns
        /// WCL_E_CONNECTION_NOT_ACTIVE even for null data. A null or empty array returns
        /// WCL_E_INVALID_ARGUMENT with Written left at 0.
        /// </summary>
        public int Write(byte[] Data, out uint Written) {
            Written = 0;
            if (this.Disconnected) {
                return wclCommunication.wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }
            if (((Data == null) 
                        || (Data.Length == 0))) {
                return wclCommon.wclErrors.WCL_E_INVALID_ARGUMENT;
            }
            return this.HalWrite(Data, out Written);
        }
        
        public wclCommunication.wclCustomServerClientDataProcessor Processor {
            get {
                return this.FProcessor;
            }
        }
        
        public event wclCommunication.wclConnectionDataEvent OnData;
        
        protected abstract int HalGetReadBufferSize(out uint Size);
        
        protected abstract int HalGetWriteBufferSize(out uint Size);
        
        protected abstract int HalSetReadBufferSize(uint Size);
        
        protected abstract int HalSetWriteBufferSize(uint Size);
        
        protected abstract int HalWrite(byte[] Data, out uint Written);
    }
    
    /// <summary>
    /// Server whose clients carry data. Each client's OnData is re-raised here as the server's
    /// OnData, together with the client that sent the data.
    /// </summary>
    public abstract class wclServerDataConnection : wclCommunication.wclServerConnection {
        
        /// <summary>
        /// Data that arrives while the server is not in ssListening, for example during
        /// InternalClose, is dropped here.
        /// </summary>
        private void ClientData(object Sender, byte[] Data) {
            if ((this.State == wclCommunication.wclServerState.ssListening)) {
                this.DoData(((wclCommunication.wclServerClientDataConnection)(Sender)), Data);
            }
        }
        
        /// <summary>
        /// The cast requires HalCreateClient to return a wclServerClientDataConnection. Any other
        /// client type raises an InvalidCastException at this point.
        /// </summary>
        protected override void SetClientEvents(wclCommunication.wclServerClientConnection Client) {
            base.SetClientEvents(Client);
            ((wclCommunication.wclServerClientDataConnection)(Client)).OnData += this.ClientData;
        }
        
        protected virtual void DoData(wclCommunication.wclServerClientDataConnection Client, byte[] Data) {
            if ((this.OnData != null)) {
                this.OnData(this, Client, Data);
            }
        }
        
        public wclServerDataConnection() {
            this.OnData = null;
        }
        
        public event wclCommunication.wclServerConnectionDataEvent OnData;
    }
    
    public static class wclConnectionErrors {
        
        /// <summary>
        /// Connection codes start at this base and WCL_E_CONNECTION_ACTIVE shares its value. Each
        /// following code is one higher than the previous one.
        /// </summary>
        public const int WCL_E_CONNECTION_BASE = 196608;
        
        public const int WCL_E_CONNECTION_ACTIVE = 196608;
        
        public const int WCL_E_CONNECTION_NOT_ACTIVE = 196609;
        
        public const int WCL_E_CONNECTION_UNABLE_CREATE_TERMINATE_EVENT = 196610;
        
        public const int WCL_E_CONNECTION_UNABLE_CREATE_CONNECTION_COMPLETE_EVENT = 196611;
        
        public const int WCL_E_CONNECTION_UNABLE_START_COMMUNICATION = 196612;
        
        public const int WCL_E_CONNECTION_TERMINATED = 196613;
        
        public const int WCL_E_CONNECTION_TERMINATED_BY_USER = 196614;
        
        public const int WCL_E_CONNECTION_UNABLE_CREATE_INIT_EVENT = 196615;
        
        public const int WCL_E_CONNECTION_CLOSED = 196616;
        
        public const int WCL_E_CONNECTION_UNEXPECTED = 196617;
        
        public const int WCL_E_CONNECTION_UNABLE_CREATE_OR_INIT_CLIENT = 196618;
        
        public const int WCL_E_CONNECTION_UNABLE_FIND_CLIENT_CLASS = 196619;
        
        /// <summary>
        /// OBEX codes have their own base, which WCL_E_OBEX_NOT_CONNECTED shares. They also count
        /// up by one from there.
        /// </summary>
        public const int WCL_E_OBEX_BASE = 200704;
        
        public const int WCL_E_OBEX_NOT_CONNECTED = 200704;
        
        public const int WCL_E_OBEX_CONNECTED = 200705;
        
        public const int WCL_E_OBEX_OPERATION_IN_PROGRESS = 200706;
        
        public const int WCL_E_OBEX_CONTINUE = 200707;
        
        public const int WCL_E_OBEX_CREATED = 200708;
        
        public const int WCL_E_OBEX_ACCEPTED = 200709;
        
        public const int WCL_E_OBEX_NON_AUTHORITATIVE = 200710;
        
        public const int WCL_E_OBEX_NO_CONTENT = 200711;
        
        public const int WCL_E_OBEX_RESET_CONTENT = 200712;
        
        public const int WCL_E_OBEX_PARTIAL_CONTENT = 200713;
        
        public const int WCL_E_OBEX_MULTIPLE_CHOICES = 200714;
        
        public const int WCL_E_OBEX_MOVED_PERMANENTLY = 200715;
        
        public const int WCL_E_OBEX_MOVED_TEMPORARY = 200716;
        
        public const int WCL_E_OBEX_SEE_OTHER = 200717;
        
        public const int WCL_E_OBEX_NOT_MODIFIED = 200718;
        
        public const int WCL_E_OBEX_USE_PROXY = 200719;
        
        public const int WCL_E_OBEX_BAD_REQUEST = 200720;
        
        public const int WCL_E_OBEX_UNAUTHORIZED = 200721;
        
        public const int WCL_E_OBEX_PAYMENT_REQUIRED = 200722;
        
        public const int WCL_E_OBEX_FORBIDDEN = 200723;
        
        public const int WCL_E_OBEX_NOT_FOUND = 200724;
        
        public const int WCL_E_OBEX_METHOD_NOT_ALLOWED = 200725;
        
        public const int WCL_E_OBEX_NOT_ACCEPTABLE = 200726;
        
        public const int WCL_E_OBEX_PROXY_AUTH_REQUIRED = 200727;
        
        public const int WCL_E_OBEX_REQUEST_TIMEOUT = 200728;
        
        public const int WCL_E_OBEX_CONFLICT = 200729;
        
        public const int WCL_E_OBEX_GONE = 200730;
        
        public const int WCL_E_OBEX_LENGTH_REQUIRED = 200731;
        
        public const int WCL_E_OBEX_PRECONDITION_FAILED = 200732;
        
        public const int WCL_E_OBEX_REQUEST_TOO_LARGE = 200733;
        
        public const int WCL_E_OBEX_URL_TOO_LARGE = 200734;
        
        public const int WCL_E_OBEX_UNSUPPORTED_MEDIA_TYPE = 200735;
        
        public const int WCL_E_OBEX_INTERNAL = 200736;
        
        public const int WCL_E_OBEX_NOT_IMPLEMENTED = 200737;
        
        public const int WCL_E_OBEX_BAD_GATEWAY = 200738;
        
        public const int WCL_E_OBEX_SERVICE_UNAVAILABLE = 200739;
        
        public const int WCL_E_OBEX_GATEWAY_TIMEOUT = 200740;
        
        public const int WCL_E_OBEX_HTTP_VERSION_NOT_SUPPORTED = 200741;
        
        public const int WCL_E_OBEX_DATABASE_FULL = 200742;
        
        public const int WCL_E_OBEX_DATABASE_LOCKED = 200743;
        
        public const int WCL_E_OBEX_OPERATION_TERMINATED_BY_DISCONNECT = 200744;
        
        public const int WCL_E_OBEX_OPERATION_TERMINATED_BY_USER = 200745;
        
        public const int WCL_E_OBEX_INVALID_OPERATION_SEQUENCE = 200746;
        
        public const int WCL_E_OBEX_DISCONNECTED = 200747;
        
        public const int WCL_E_OBEX_UNEXPECTED = 200748;
        
        public const int WCL_E_OBEX_CREATE_CONNECTION_ID_MUTEX_FAILED = 200749;
        
        public const int WCL_E_OBEX_MAX_CONNECTION_ID = 200750;
        
        public const int WCL_E_OBEX_INVALID_STATE = 200751;
        
        public const int WCL_E_OBEX_INVALID_DIR_LIST = 200752;
        
        public const int WCL_E_OBEX_INVALID_DIR_FORMAT = 200753;
        
        public const int WCL_E_OBEX_COM_INIT_FAILED = 200754;

        public const int WCL_E_OBEX_XML_NOT_AVAILABLE = 200755;
    }
    
    /// <summary>
    /// Flags that combine bitwise. For example, opRead | opWrite is 3, and all three flags together
    /// are 7.
    /// </summary>
    [System.FlagsAttribute()]
    public enum wclObexFilePermission : byte {
        
        opRead = 1,
        
        opWrite = 2,
        
        opDelete = 4,
    }
    
    public enum wclObexServerOperationResult {
        
        orSuccess = 0,
        
        orForbidden = 1,
        
        orObjectNotFound = 2,
        
        orUnsupportedMedia = 3,
        
        orAccessDenied = 4,
        
        orUnexpected = 5,
    }
    
    /// <summary>
    /// Describes one file or folder entry. Permissions may hold several wclObexFilePermission flags
    /// at once.
    /// </summary>
    public struct wclObexFileObject {
        
        public bool IsDirectory;
        
        public string Name;
        
        public string Description;
        
        public uint Size;
        
        public wclCommunication.wclObexFilePermission Permissions;
        
        public System.DateTime Modified;
        
        public System.DateTime Created;
        
        public System.DateTime Accessed;
    }
    
    public enum wclClientState {
        
        csDisconnected = 0,
        
        csPreparing = 1,
        
        csConnecting = 2,
        
        csConnected = 3,
        
        csDisconnecting = 4,
    }
    
    /// <summary>
    /// Order of use in wclServerConnection: ssClosed, ssPreparing during Listen, ssListening,
    /// ssClosing during InternalClose, then ssClosed again.
    /// </summary>
    public enum wclServerState {
        
        ssClosed = 0,
        
        ssPreparing = 1,
        
        ssListening = 2,
        
        ssClosing = 3,
    }
    
    /// <summary>
    /// Written and WriteResult are out parameters, so the handler itself reports how many bytes it
    /// wrote and the result code.
    /// </summary>
    public delegate void wclDataProcessorWriteEvent(object Sender, byte[] Data, out uint Written, out int WriteResult);
    
    public delegate void wclClientConnectionConnectEvent(object Sender, int Error);
    
    public delegate void wclClientConnectionDisconnectEvent(object Sender, int Reason);
    
    public delegate void wclServerConnectionConnectEvent(object Sender, wclCommunication.wclServerClientConnection Client, int Error);
    
    public delegate void wclServerConnectionDisconnectEvent(object Sender, wclCommunication.wclServerClientConnection Client, int Reason);
    
    public delegate void wclClientConnectionProcessorEvent(object Sender, wclCommunication.wclClientDataConnection Connection);
    
    public delegate void wclServerConnectionProcessorEvent(object Sender, wclCommunication.wclServerClientDataConnection Connection);
    
    public delegate void wclConnectionDataEvent(object Sender, byte[] Data);
    
    public delegate void wclServerConnectionDataEvent(object Sender, wclCommunication.wclServerClientDataConnection Client, byte[] Data);
    
    public delegate void wclObexOperationResultEvent(object Sender, int Error, string Description);
    
    public delegate void wclObexObjectOperationResultEvent(object Sender, int Error, string Description, System.IO.Stream Stream);
    
    public delegate void wclObexOppServerConnectEvent(object Sender, string Description);
    
    /// <summary>
    /// Result and Stream are out parameters, so the handler answers the request with an outcome and
    /// the stream to send.
    /// </summary>
    public delegate void wclObexOppServerGetRequestEvent(object Sender, string aType, out wclCommunication.wclObexServerOperationResult Result, out System.IO.Stream Stream);
    
    public delegate void wclObexFtpDirCompleteEvent(object Sender, int Error, string Description, wclCommunication.wclObexFileObject[] Dirs);
    
    /// <summary>
    /// Length comes before Position here, which is the reverse of
    /// wclObexServerClientOperationProgressEvent.
    /// </summary>
    public delegate void wclObexOperationProgressEvent(object Sender, uint Length, uint Position);
    
    public delegate void wclObexServerClientDisconnectedEvent(object Sender, int Reason, string Description);
    
    /// <summary>
    /// The handler sets Accept to say whether the incoming object is taken.
    /// </summary>
    public delegate void wclObexServerClientPutBeginEvent(object Sender, string Name, string Description, string Mime, uint Length, out bool Accept);

    public delegate void wclObexServerClientPutCompletedEvent(object Sender, int Error, System.IO.Stream Stream, out bool Accept);

    public delegate void wclObexServerClientGetCompletedEvent(object Sender, int Error, System.IO.Stream Stream);

    /// <summary>
    /// Position comes before Length here. Continue is an out parameter that the handler must assign
    /// before it returns.
    /// </summary>
    public delegate void wclObexServerClientOperationProgressEvent(object Sender, uint Position, uint Length, out bool Continue);
}
