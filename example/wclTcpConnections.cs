using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using wclCommunication;
using wclSync;

namespace wclCommunicationExample
{
  /** TCP socket work shared by the example's client connection and the server's client
      connection. */
  internal class wclTcpTransport
  {
    private Socket FSocket;
    private Thread FReader;
    private volatile bool FClosing;
    private Action<byte[]> FOnData;
    private Action<int> FOnClosed;

    /** Reads the socket until it closes. A close that this side did not ask for is reported. */
    private void ReadData()
    {
      byte[] Buffer = new byte[1024];
      try
      {
        int Read;
        while ((Read = this.FSocket.Receive(Buffer)) > 0)
          this.FOnData(Buffer.AsSpan(0, Read).ToArray());
      }
      catch (SocketException)
      {
      }

      if (!this.FClosing)
        this.FOnClosed(wclConnectionErrors.WCL_E_CONNECTION_TERMINATED);
    }

    /** Class constructor.
      @param OnData Called with each piece of data read.
      @param OnClosed Called with the reason when the other side closes the socket. */
    public wclTcpTransport(Action<byte[]> OnData, Action<int> OnClosed)
    {
      this.FSocket = null;
      this.FReader = null;
      this.FOnData = OnData;
      this.FOnClosed = OnClosed;
    }

    /** Takes a connected socket.
      @param Socket The connected socket. */
    public void Attach(Socket Socket)
    {
      this.FSocket = Socket;
      this.FClosing = false;
    }

    /** Starts reading the socket on its own thread. */
    public void StartReading()
    {
      this.FReader = new Thread(this.ReadData);
      this.FReader.IsBackground = true;
      this.FReader.Start();
    }

    /** Closes the socket and waits for the reading thread to end.
      @return Zero if successful, an error code otherwise. */
    public int Close()
    {
      this.FClosing = true;
      // Shutdown wakes the reading thread. It fails when the other side has already reset the
      // socket, and then the reader has already ended.
      try
      {
        this.FSocket.Shutdown(SocketShutdown.Both);
      }
      catch (SocketException)
      {
      }
      if (this.FReader != null)
      {
        this.FReader.Join();
        this.FReader = null;
      }
      this.FSocket.Close();
      this.FSocket = null;
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Sends data.
      @param Data Data for writing.
      @param Written For returns the count of bytes sent.
      @return Zero if successful, the socket's error code otherwise. */
    public int Write(byte[] Data, out uint Written)
    {
      Written = 0;
      try
      {
        Written = (uint)this.FSocket.Send(Data);
        return wclCommon.wclErrors.WCL_E_SUCCESS;
      }
      catch (SocketException E)
      {
        return (int)E.SocketErrorCode;
      }
    }

    /** Returns the socket's receive buffer size. */
    public int GetReadBufferSize(out uint Size)
    {
      Size = (uint)this.FSocket.ReceiveBufferSize;
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Returns the socket's send buffer size. */
    public int GetWriteBufferSize(out uint Size)
    {
      Size = (uint)this.FSocket.SendBufferSize;
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Sets the socket's receive buffer size. */
    public int SetReadBufferSize(uint Size)
    {
      this.FSocket.ReceiveBufferSize = (int)Size;
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Sets the socket's send buffer size. */
    public int SetWriteBufferSize(uint Size)
    {
      this.FSocket.SendBufferSize = (int)Size;
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }
  }

  /** TCP client connection to a server on this machine (127.0.0.1). */
  public class wclTcpClient : wclClientDataConnection
  {
    private wclTcpTransport FTransport;
    private int FPort;

    /** The server's port. */
    public int Port
    {
      get { return this.FPort; }
      set { this.FPort = value; }
    }

    /** Class constructor. */
    public wclTcpClient()
    {
      this.FTransport = new wclTcpTransport(this.NotifyDataReceived, this.NotifyClosed);
      this.FPort = 0;
    }

    /** Connects the socket. A refused connect returns the socket's error code. */
    protected override int HalConnect(wclEvent Event)
    {
      Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      try
      {
        Socket.Connect(IPAddress.Loopback, this.FPort);
      }
      catch (SocketException E)
      {
        Socket.Close();
        return (int)E.SocketErrorCode;
      }
      this.FTransport.Attach(Socket);
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Reads the socket until the connection is closed. */
    protected override int HalCommunicate(wclEvent Event)
    {
      this.FTransport.StartReading();
      return base.HalCommunicate(Event);
    }

    /** Closes the socket. */
    protected override int HalDisconnect()
    {
      return this.FTransport.Close();
    }
    /** Sends data. */
    protected override int HalWrite(byte[] Data, out uint Written)
    {
      return this.FTransport.Write(Data, out Written);
    }
    /** Returns the socket's receive buffer size. */
    protected override int HalGetReadBufferSize(out uint Size)
    {
      return this.FTransport.GetReadBufferSize(out Size);
    }
    /** Returns the socket's send buffer size. */
    protected override int HalGetWriteBufferSize(out uint Size)
    {
      return this.FTransport.GetWriteBufferSize(out Size);
    }
    /** Sets the socket's receive buffer size. */
    protected override int HalSetReadBufferSize(uint Size)
    {
      return this.FTransport.SetReadBufferSize(Size);
    }
    /** Sets the socket's send buffer size. */
    protected override int HalSetWriteBufferSize(uint Size)
    {
      return this.FTransport.SetWriteBufferSize(Size);
    }
  }

  /** The server's connection to one accepted TCP client. */
  public class wclTcpServerClient : wclServerClientDataConnection
  {
    private wclTcpTransport FTransport;

    /** Class constructor. */
    public wclTcpServerClient()
    {
      this.FTransport = new wclTcpTransport(this.NotifyDataReceived, this.NotifyClosed);
    }

    /** Takes the accepted socket, handed in as the accept parameters. */
    protected override int HalAccept()
    {
      this.FTransport.Attach((Socket)this.Params);
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Reads the socket until the connection is closed. */
    protected override int HalCommunicate(wclEvent Event)
    {
      this.FTransport.StartReading();
      return base.HalCommunicate(Event);
    }

    /** Closes the socket. */
    protected override int HalDisconnect()
    {
      return this.FTransport.Close();
    }
    /** Sends data. */
    protected override int HalWrite(byte[] Data, out uint Written)
    {
      return this.FTransport.Write(Data, out Written);
    }
    /** Returns the socket's receive buffer size. */
    protected override int HalGetReadBufferSize(out uint Size)
    {
      return this.FTransport.GetReadBufferSize(out Size);
    }
    /** Returns the socket's send buffer size. */
    protected override int HalGetWriteBufferSize(out uint Size)
    {
      return this.FTransport.GetWriteBufferSize(out Size);
    }
    /** Sets the socket's receive buffer size. */
    protected override int HalSetReadBufferSize(uint Size)
    {
      return this.FTransport.SetReadBufferSize(Size);
    }
    /** Sets the socket's send buffer size. */
    protected override int HalSetWriteBufferSize(uint Size)
    {
      return this.FTransport.SetWriteBufferSize(Size);
    }
  }

  /** TCP server on this machine (127.0.0.1). */
  public class wclTcpServer : wclServerDataConnection
  {
    private TcpListener FListener;
    private Thread FAcceptor;
    private int FPort;

    /** The port to listen on; 0 takes a free port, which Listen then stores here. */
    public int Port
    {
      get { return this.FPort; }
      set { this.FPort = value; }
    }

    /** Accepts clients until the listener stops. */
    private void AcceptClients()
    {
      try
      {
        while (true)
        {
          Socket Client = this.FListener.AcceptSocket();
          // WCL_E_CONNECTION_CLOSED comes when the server closes during the accept, which may
          // already have handed the socket to a client connection; that connection closes it.
          int Res = this.CreateNewClientConnection(Client);
          if ((Res != wclCommon.wclErrors.WCL_E_SUCCESS) && (Res != wclConnectionErrors.WCL_E_CONNECTION_CLOSED))
            Client.Close();
        }
      }
      catch (SocketException)
      {
      }
      catch (InvalidOperationException)
      {
      }
    }

    /** Class constructor. */
    public wclTcpServer()
    {
      this.FListener = null;
      this.FAcceptor = null;
      this.FPort = 0;
    }

    /** Starts the listener. A port that can't be had returns the socket's error code. */
    protected override int HalPrepare()
    {
      try
      {
        this.FListener = new TcpListener(IPAddress.Loopback, this.FPort);
        this.FListener.Start();
      }
      catch (SocketException E)
      {
        this.FListener = null;
        return (int)E.SocketErrorCode;
      }
      this.FPort = ((IPEndPoint)this.FListener.LocalEndpoint).Port;
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Accepts clients on another thread until the server closes. */
    protected override int HalListen(wclEvent Event)
    {
      this.FAcceptor = new Thread(this.AcceptClients);
      this.FAcceptor.IsBackground = true;
      this.FAcceptor.Start();
      Event.WaitOne();
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Stops the listener and waits for the accepting thread to end. */
    protected override int HalClose()
    {
      this.FListener.Stop();
      this.FAcceptor.Join();
      this.FAcceptor = null;
      this.FListener = null;
      return wclCommon.wclErrors.WCL_E_SUCCESS;
    }

    /** Creates the connection for an accepted client. */
    protected override wclServerClientConnection HalCreateClient()
    {
      return new wclTcpServerClient();
    }
  }
}
