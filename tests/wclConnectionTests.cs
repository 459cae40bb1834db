/*
 * Runs a TCP client and server against each other through the TestPair helper, which builds both
 * sides, listens, connects, and records each side's events so a test can take them in order with
 * Next and check that none are left with AssertEmpty. JobTests follow the normal paths: connect,
 * disconnect, send data both ways, hand data to the example processors, close the server, and
 * connect again after a failed attempt. RuleTests check the guards: the error codes returned for
 * calls made in the wrong state or with bad arguments, and connect handlers that throw. They also
 * cover processor writes through OnWrite, what happens when processors are replaced and disposed,
 * and read-buffer allocation. Calls mostly return 0 at once, and their outcome is checked on the
 * events that follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using wclCommon;
using wclCommunication;
using wclCommunicationExample;
using Xunit;

namespace wclCommunicationTests
{
  /// <summary>
  /// Normal connection work, where every call is expected to succeed and each side sees the
  /// matching events.
  /// </summary>
  public class JobTests
  {
    [Fact]
    public void ClientConnectsAndDisconnects()
    {
      using TestPair Pair = new TestPair();
      Pair.Listen();
      Pair.Connect();
      Assert.Equal(wclClientState.csConnected, Pair.Client.State);
      Assert.Equal(1, Pair.Server.ClientsCount);

      // Disconnect returns 0 and its outcome also comes as an OnDisconnect event with code 0,
      // while the server gets its own OnDisconnect for the same server-side connection object, and
      // the client count drops back to 0.
      Assert.Equal(0, Pair.Client.Disconnect());
      Assert.Equal(0, Pair.ClientEvents.Next("OnDisconnect").Code);
      Assert.Equal(wclClientState.csDisconnected, Pair.Client.State);
      Assert.Same(Pair.ServerClient, Pair.ServerEvents.Next("OnDisconnect").Connection);
      Assert.Equal(0, Pair.Server.ClientsCount);
    }

    [Fact]
    public void DataGoesBothWays()
    {
      using TestPair Pair = new TestPair();
      Pair.Listen();
      Pair.Connect();
      uint Written;

      // Written is not checked; what proves delivery is the OnData event on the server, whose
      // Connection shows which accepted client received it.
      Assert.Equal(0, Pair.Client.Write(TestPair.Bytes("to server"), out Written));
      TestEvent Data = Pair.ServerEvents.Next("OnData");
      Assert.Equal("to server", Data.Data);
      Assert.Same(Pair.ServerClient, Data.Connection);

      Assert.Equal(0, Pair.ServerClient.Write(TestPair.Bytes("to client"), out Written));
      Assert.Equal("to client", Pair.ClientEvents.Next("OnData").Data);
    }

    [Fact]
    public void ProcessorsTakeTheDataOnBothSides()
    {
      using TestPair Pair = new TestPair();
      Pair.Listen();
      Pair.Connect();
      // Once processors are attached, incoming data goes to their OnProcessData instead of the
      // connection's OnData, which is why the queues are empty at the end.
      wclExampleClientProcessor ClientProcessor = new wclExampleClientProcessor(Pair.Client);
      ClientProcessor.OnProcessData += (Sender, Data) => Pair.ClientEvents.Add("ProcessData", 0, Sender, Data);
      wclExampleServerClientProcessor ServerProcessor = new wclExampleServerClientProcessor(Pair.ServerClient);
      ServerProcessor.OnProcessData += (Sender, Data) => Pair.ServerEvents.Add("ProcessData", 0, Sender, Data);
      uint Written;

      Assert.Equal(0, Pair.Client.Write(TestPair.Bytes("question"), out Written));
      Assert.Equal("question", Pair.ServerEvents.Next("ProcessData").Data);
      Assert.Equal(0, ServerProcessor.Send(TestPair.Bytes("answer")));
      Assert.Equal("answer", Pair.ClientEvents.Next("ProcessData").Data);
      Assert.Equal(0, ClientProcessor.Send(TestPair.Bytes("thanks")));
      Assert.Equal("thanks", Pair.ServerEvents.Next("ProcessData").Data);
      // No OnData came beside the processors' data.
      Pair.ServerEvents.AssertEmpty();
      Pair.ClientEvents.AssertEmpty();
    }

    [Fact]
    public void ServerListensAndCloses()
    {
      using TestPair Pair = new TestPair();
      Pair.Listen();
      Assert.Equal(wclServerState.ssListening, Pair.Server.State);
      Pair.Connect();

      // Closing the server first disconnects each accepted client and only then raises OnClosed,
      // so the events are taken in that order.
      Assert.Equal(0, Pair.Server.Close());
      Assert.Same(Pair.ServerClient, Pair.ServerEvents.Next("OnDisconnect").Connection);
      Assert.Equal(0, Pair.ServerEvents.Next("OnClosed").Code);
      Assert.Equal(wclServerState.ssClosed, Pair.Server.State);
      // The remote client did not ask for the disconnect, so its code is
      // WCL_E_CONNECTION_TERMINATED rather than 0.
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_TERMINATED, Pair.ClientEvents.Next("OnDisconnect").Code);
    }

    [Fact]
    public void FailedConnectIsReportedAndTheClientConnectsAgain()
    {
      using TestPair Pair = new TestPair();
      // A port that nothing listens on.
      TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
      // Port 0 lets the system choose a free port, and stopping the listener leaves that port
      // unused, so the connect is refused unless something else takes it in the meantime.
      Listener.Start();
      Pair.Client.Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
      Listener.Stop();

      // Connect returns 0 because it only starts the attempt; the failure arrives as a nonzero
      // OnConnect code, and the state falls back to disconnected.
      Assert.Equal(0, Pair.Client.Connect(wclMessageProcessingMethod.mpAsync));
      Assert.NotEqual(0, Pair.ClientEvents.Next("OnConnect").Code);
      Assert.Equal(wclClientState.csDisconnected, Pair.Client.State);

      // The same client object then connects to a real listener, so a failed attempt leaves it
      // reusable.
      Pair.Listen();
      Pair.Connect();
    }
  }

  public class RuleTests
  {
    [Fact]
    public void ClientGuards()
    {
      using TestPair Pair = new TestPair();
      wclTcpClient Client = Pair.Client;
      uint Written;
      uint Size;

      // A second argument of 0 is rejected as an invalid argument before any state check.
      Assert.Equal(wclErrors.WCL_E_INVALID_ARGUMENT, Client.Connect(wclMessageProcessingMethod.mpAsync, 0));
      // Before any connection, each of these operations reports WCL_E_CONNECTION_NOT_ACTIVE
      // instead of failing in another way.
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.Disconnect());
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.Write(TestPair.Bytes("x"), out Written));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.GetReadBufferSize(out Size));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.GetWriteBufferSize(out Size));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.SetReadBufferSize(1024));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.SetWriteBufferSize(1024));

      Pair.Listen();
      Pair.Connect();
      // A second Connect on a live connection reports WCL_E_CONNECTION_ACTIVE, and an empty buffer
      // is an invalid argument even while connected.
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_ACTIVE, Client.Connect(wclMessageProcessingMethod.mpAsync));
      Assert.Equal(wclErrors.WCL_E_INVALID_ARGUMENT, Client.Write(new byte[0], out Written));
    }

    [Fact]
    public void DisconnectWhileConnectingIsReportedThroughOnConnect()
    {
      TestClient Client = new TestClient();
      // BlockConnect keeps the connect pending, as the csConnecting check below shows, so
      // Disconnect arrives while it is still connecting.
      Client.BlockConnect = true;
      using TestPair Pair = new TestPair(null, Client);

      Assert.Equal(0, Client.Connect(wclMessageProcessingMethod.mpAsync));
      Assert.Equal(wclClientState.csConnecting, Client.State);
      // Disconnect during a connect returns 0 and ends the attempt through OnConnect with
      // WCL_E_CONNECTION_TERMINATED_BY_USER; the empty queue shows that no separate OnDisconnect
      // follows.
      Assert.Equal(0, Client.Disconnect());
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_TERMINATED_BY_USER, Pair.ClientEvents.Next("OnConnect").Code);
      Assert.Equal(wclClientState.csDisconnected, Client.State);
      Pair.ClientEvents.AssertEmpty();
    }

    [Fact]
    public void ServerGuards()
    {
      TestServer Server = new TestServer();
      using TestPair Pair = new TestPair(Server);

      // A server that never listened reports WCL_E_CONNECTION_CLOSED on Close.
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_CLOSED, Server.Close());
      // The error set in PrepareError comes back from Listen unchanged, and the server stays in
      // ssClosed.
      Server.PrepareError = 0x1234;
      Assert.Equal(0x1234, Server.Listen(wclMessageProcessingMethod.mpAsync));
      Assert.Equal(wclServerState.ssClosed, Server.State);

      Pair.Listen();
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_ACTIVE, Server.Listen(wclMessageProcessingMethod.mpAsync));

      // The accept waits for the message thread; a broken handler would block it until Close.
      Server.NoClient = true;
      // The accept runs on a task with a 10-second wait, so a hang shows up as a failed assertion
      // instead of a stuck test run.
      Task<int> Accept = Task.Run(() => Server.AcceptClient(null));
      Assert.True(Accept.Wait(10000));
      // With NoClient set, the accept fails with WCL_E_CONNECTION_UNABLE_FIND_CLIENT_CLASS and no
      // client is counted.
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_UNABLE_FIND_CLIENT_CLASS, Accept.Result);
      Assert.Equal(0, Server.ClientsCount);

      // A connect handler that throws fails the accept, and the accepted client is disconnected.
      Server.NoClient = false;
      Server.OnConnect += (Sender, Connection, Error) => throw new InvalidOperationException();
      Assert.Equal(0, Pair.Client.Connect(wclMessageProcessingMethod.mpAsync));
      // The client first sees a successful connect; only after the server's handler fails does it
      // get WCL_E_CONNECTION_TERMINATED.
      Assert.Equal(0, Pair.ClientEvents.Next("OnConnect").Code);
      Pair.ServerEvents.Next("OnConnect");
      Pair.ServerEvents.Next("OnDisconnect");
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_TERMINATED, Pair.ClientEvents.Next("OnDisconnect").Code);
      Assert.Equal(0, Server.ClientsCount);
    }

    [Fact]
    public void ServerClientGuardsAfterDisconnect()
    {
      using TestPair Pair = new TestPair();
      Pair.Listen();
      Pair.Connect();
      Pair.Client.Disconnect();
      Pair.ServerEvents.Next("OnDisconnect");
      // The server-side connection object stays reachable after the disconnect, but every
      // operation on it then reports WCL_E_CONNECTION_NOT_ACTIVE.
      wclServerClientDataConnection Client = Pair.ServerClient;
      uint Written;
      uint Size;

      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.Write(TestPair.Bytes("x"), out Written));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.GetReadBufferSize(out Size));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.GetWriteBufferSize(out Size));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.SetReadBufferSize(1024));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE, Client.SetWriteBufferSize(1024));
    }

    /** Both processor kinds: without a connection they write through OnWrite, or fail without
        one. */
    [Fact]
    public void ProcessorWritesThroughOnWrite()
    {
      // Processors built with a null connection and with no OnWrite handler have nowhere to write,
      // so Send returns WCL_E_CONNECTION_CLOSED.
      wclExampleClientProcessor ClientProcessor = new wclExampleClientProcessor(null);
      wclExampleServerClientProcessor ServerProcessor = new wclExampleServerClientProcessor(null);
      Func<byte[], int>[] Writers = { ClientProcessor.Send, ServerProcessor.Send };
      foreach (Func<byte[], int> Send in Writers)
        Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_CLOSED, Send(TestPair.Bytes("abc")));

      // OnWrite takes three bytes a call; each call is handed what is still unwritten.
      List<string> Parts = new List<string>();
      wclDataProcessorWriteEvent TakeThree = (object Sender, byte[] Data, out uint Written, out int WriteResult) =>
      {
        Parts.Add(Encoding.ASCII.GetString(Data));
        // Trace for "abcdefgh": 8 bytes give 3 written, leaving "defgh"; 5 bytes give 3, leaving
        // "gh"; 2 bytes give 2 and the send ends after three calls.
        Written = (uint)Math.Min(3, Data.Length);
        WriteResult = 0;
      };
      // The same handler serves both processor kinds, and Parts is cleared before each send so the
      // expected list holds for each of them.
      ClientProcessor.OnWrite += TakeThree;
      ServerProcessor.OnWrite += TakeThree;
      foreach (Func<byte[], int> Send in Writers)
      {
        Parts.Clear();
        Assert.Equal(0, Send(TestPair.Bytes("abcdefgh")));
        Assert.Equal(new[] { "abcdefgh", "defgh", "gh" }, Parts);
      }

      // A handler that reports success but writes nothing fails the write instead of repeating it.
      ClientProcessor.OnWrite -= TakeThree;
      ClientProcessor.OnWrite += (object Sender, byte[] Data, out uint Written, out int WriteResult) =>
      {
        Written = 0;
        WriteResult = 0;
      };
      // Run on a task with a timeout so that an endless retry on zero written bytes fails the test
      // instead of hanging it; a correct processor gives up with WCL_E_CONNECTION_UNEXPECTED.
      Task<int> Write = Task.Run(() => ClientProcessor.Send(TestPair.Bytes("abc")));
      Assert.True(Write.Wait(10000));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_UNEXPECTED, Write.Result);
    }

    [Fact]
    public void DisposedProcessorsLeaveTheirConnections()
    {
      using TestPair Pair = new TestPair();
      Pair.Listen();
      Pair.Connect();
      wclExampleClientProcessor ClientProcessor = new wclExampleClientProcessor(Pair.Client);
      wclExampleServerClientProcessor ServerProcessor = new wclExampleServerClientProcessor(Pair.ServerClient);
      uint Written;

      // Processors attached later replace them, and keep taking the data once they are disposed.
      wclExampleClientProcessor NewClientProcessor = new wclExampleClientProcessor(Pair.Client);
      NewClientProcessor.OnProcessData += (Sender, Data) => Pair.ClientEvents.Add("ProcessData", 0, Sender, Data);
      wclExampleServerClientProcessor NewServerProcessor = new wclExampleServerClientProcessor(Pair.ServerClient);
      NewServerProcessor.OnProcessData += (Sender, Data) => Pair.ServerEvents.Add("ProcessData", 0, Sender, Data);
      ClientProcessor.Dispose();
      ServerProcessor.Dispose();
      Assert.Equal(0, Pair.Client.Write(TestPair.Bytes("new up"), out Written));
      Assert.Equal("new up", Pair.ServerEvents.Next("ProcessData").Data);
      Assert.Equal(0, Pair.ServerClient.Write(TestPair.Bytes("new down"), out Written));
      Assert.Equal("new down", Pair.ClientEvents.Next("ProcessData").Data);

      NewClientProcessor.Dispose();
      NewServerProcessor.Dispose();
      // Disposing the current processors sets the connection's Processor back to null, so data
      // then arrives through OnData again.
      Assert.Null(Pair.Client.Processor);
      Assert.Null(Pair.ServerClient.Processor);
      Assert.Equal(0, Pair.Client.Write(TestPair.Bytes("up"), out Written));
      Assert.Equal("up", Pair.ServerEvents.Next("OnData").Data);
      Assert.Equal(0, Pair.ServerClient.Write(TestPair.Bytes("down"), out Written));
      Assert.Equal("down", Pair.ClientEvents.Next("OnData").Data);
      // Disposed processors no longer reach their connection, so Send reports
      // WCL_E_CONNECTION_CLOSED.
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_CLOSED, ClientProcessor.Send(TestPair.Bytes("x")));
      Assert.Equal(wclConnectionErrors.WCL_E_CONNECTION_CLOSED, ServerProcessor.Send(TestPair.Bytes("x")));
    }

    /// <summary>
    /// Checks an allocator that takes a buffer pointer and size by reference: a size of 0 yields a
    /// zeroed 1024-byte buffer, and a repeated call with the same size reuses and clears it. The
    /// caller frees the result with FreeHGlobal.
    /// </summary>
    private static void CheckReadBuffer(ReadBufferAllocator Allocate)
    {
      IntPtr Buffer = IntPtr.Zero;
      uint Size = 0;
      byte[] Bytes = new byte[1024];

      // A reported size of 0 gives 1024 zeroed bytes.
      Assert.Equal(0, Allocate(ref Buffer, ref Size));
      Assert.Equal(1024u, Size);
      Assert.NotEqual(IntPtr.Zero, Buffer);
      Marshal.Copy(Buffer, Bytes, 0, Bytes.Length);
      Assert.All(Bytes, Value => Assert.Equal(0, Value));

      // An unchanged size keeps the buffer, cleared again.
      IntPtr First = Buffer;
      // Filling the buffer with 0xFF before the second call is what makes the zero check below
      // show that the allocator cleared it.
      Marshal.Copy(Enumerable.Repeat((byte)0xFF, Bytes.Length).ToArray(), 0, Buffer, Bytes.Length);
      Assert.Equal(0, Allocate(ref Buffer, ref Size));
      Assert.Equal(First, Buffer);
      Marshal.Copy(Buffer, Bytes, 0, Bytes.Length);
      Assert.All(Bytes, Value => Assert.Equal(0, Value));
      Marshal.FreeHGlobal(Buffer);
    }

    [Fact]
    public void AllocateReadBufferOnBothSides()
    {
      TestClient Client = new TestClient();
      using TestPair Pair = new TestPair(new TestServer(), Client);
      Pair.Listen();
      Pair.Connect();

      CheckReadBuffer(Client.Allocate);
      // The cast relies on TestServer handing out TestServerClient connections for accepted
      // clients.
      CheckReadBuffer(((TestServerClient)Pair.ServerClient).Allocate);
    }
  }
}
