using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using wclCommon;
using wclCommunication;
using wclCommunicationExample;
using wclSync;
using Xunit;

// All connections share the one message thread; tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace wclCommunicationTests
{
  /** An event seen by a test. */
  internal record TestEvent(string Name, int Code, object Connection, string Data);

  /** The events of one side, in the order they come. */
  internal class EventLog
  {
    private readonly BlockingCollection<TestEvent> FEvents = new BlockingCollection<TestEvent>();

    public void Add(string Name, int Code = 0, object Connection = null, byte[] Data = null)
    {
      string Text = (Data == null) ? null : Encoding.ASCII.GetString(Data);
      this.FEvents.Add(new TestEvent(Name, Code, Connection, Text));
    }

    /** Takes the next event, waiting ten seconds at most, and checks its name. */
    public TestEvent Next(string Name)
    {
      TestEvent Event;
      Assert.True(this.FEvents.TryTake(out Event, 10000), "No " + Name + " within ten seconds.");
      Assert.Equal(Name, Event.Name);
      return Event;
    }

    /** Checks that no other event came. */
    public void AssertEmpty()
    {
      Assert.Empty(this.FEvents);
    }
  }

  /** The example's server and client, with their events logged. */
  internal sealed class TestPair : IDisposable
  {
    public readonly wclTcpServer Server;
    public readonly wclTcpClient Client;
    public readonly EventLog ServerEvents = new EventLog();
    public readonly EventLog ClientEvents = new EventLog();
    /** The server's connection to Client, once connected. */
    public wclServerClientDataConnection ServerClient = null;

    public static byte[] Bytes(string Text)
    {
      return Encoding.ASCII.GetBytes(Text);
    }

    public TestPair(wclTcpServer Server = null, wclTcpClient Client = null)
    {
      this.Server = Server ?? new wclTcpServer();
      this.Client = Client ?? new wclTcpClient();

      this.Server.OnListen += (Sender, Args) => this.ServerEvents.Add("OnListen");
      this.Server.OnConnect += (Sender, Connection, Error) => this.ServerEvents.Add("OnConnect", Error, Connection);
      this.Server.OnDisconnect += (Sender, Connection, Reason) => this.ServerEvents.Add("OnDisconnect", Reason, Connection);
      this.Server.OnData += (Sender, Connection, Data) => this.ServerEvents.Add("OnData", 0, Connection, Data);
      this.Server.OnClosed += (Sender, Reason) => this.ServerEvents.Add("OnClosed", Reason);
      this.Client.OnConnect += (Sender, Error) => this.ClientEvents.Add("OnConnect", Error);
      this.Client.OnDisconnect += (Sender, Reason) => this.ClientEvents.Add("OnDisconnect", Reason);
      this.Client.OnData += (Sender, Data) => this.ClientEvents.Add("OnData", 0, Sender, Data);
    }

    /** Listens on a free port of 127.0.0.1 and points the client at it. */
    public void Listen()
    {
      Assert.Equal(0, this.Server.Listen(wclMessageProcessingMethod.mpAsync));
      this.ServerEvents.Next("OnListen");
      this.Client.Port = this.Server.Port;
    }

    /** Connects the client and takes the server's connection to it. */
    public void Connect()
    {
      Assert.Equal(0, this.Client.Connect(wclMessageProcessingMethod.mpAsync));
      Assert.Equal(0, this.ClientEvents.Next("OnConnect").Code);
      TestEvent Accepted = this.ServerEvents.Next("OnConnect");
      Assert.Equal(0, Accepted.Code);
      this.ServerClient = (wclServerClientDataConnection)Accepted.Connection;
      // The server adds the client after its OnConnect has run.
      Assert.True(SpinWait.SpinUntil(() => this.Server.ClientsCount == 1, 10000));
    }

    public void Dispose()
    {
      this.Server.Close();
      this.Client.Disconnect();
    }
  }

  /** Reads the buffer a connection allocates. */
  internal delegate int ReadBufferAllocator(ref IntPtr Buffer, ref uint Size);

  /** A client whose connect can block until it is aborted, and whose read buffer size is 0. */
  internal class TestClient : wclTcpClient
  {
    public bool BlockConnect = false;

    protected override int HalConnect(wclEvent Event)
    {
      if (!this.BlockConnect)
        return base.HalConnect(Event);
      Event.WaitOne();
      return wclConnectionErrors.WCL_E_CONNECTION_TERMINATED_BY_USER;
    }

    protected override int HalGetReadBufferSize(out uint Size)
    {
      Size = 0;
      return wclErrors.WCL_E_SUCCESS;
    }

    public int Allocate(ref IntPtr Buffer, ref uint Size)
    {
      return this.AllocateReadBuffer(ref Buffer, ref Size);
    }
  }

  /** A server client connection whose read buffer size is 0. */
  internal class TestServerClient : wclTcpServerClient
  {
    protected override int HalGetReadBufferSize(out uint Size)
    {
      Size = 0;
      return wclErrors.WCL_E_SUCCESS;
    }

    public int Allocate(ref IntPtr Buffer, ref uint Size)
    {
      return this.AllocateReadBuffer(ref Buffer, ref Size);
    }
  }

  /** A server whose prepare can fail once, which can create no client, and whose clients are
      TestServerClient. */
  internal class TestServer : wclTcpServer
  {
    public int PrepareError = wclErrors.WCL_E_SUCCESS;
    public bool NoClient = false;

    protected override int HalPrepare()
    {
      int Error = this.PrepareError;
      this.PrepareError = wclErrors.WCL_E_SUCCESS;
      return (Error != wclErrors.WCL_E_SUCCESS) ? Error : base.HalPrepare();
    }

    protected override wclServerClientConnection HalCreateClient()
    {
      return this.NoClient ? null : new TestServerClient();
    }

    public int AcceptClient(object Params)
    {
      return this.CreateNewClientConnection(Params);
    }
  }
}
