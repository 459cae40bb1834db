using System;
using System.Text;
using System.Threading;
using wclCommon;
using wclCommunication;

namespace wclCommunicationExample
{
  /** Runs a TCP server and client on 127.0.0.1 and prints each event with its code. */
  public static class Program
  {
    private static readonly SemaphoreSlim FEvents = new SemaphoreSlim(0);
    private static wclTcpServerClient FServerClient = null;

    private static string Code(int Code)
    {
      return "0x" + Code.ToString("X8");
    }

    private static string Text(byte[] Data)
    {
      return "\"" + Encoding.ASCII.GetString(Data) + "\"";
    }

    private static byte[] Bytes(string Text)
    {
      return Encoding.ASCII.GetBytes(Text);
    }

    /** Prints an event that the main thread waits for. */
    private static void Signal(string Line)
    {
      Console.WriteLine(Line);
      FEvents.Release();
    }

    /** Waits for Count events, ten seconds at most for each. */
    private static void Expect(int Count)
    {
      for (int i = 0; i < Count; i++)
      {
        if (!FEvents.Wait(10000))
          throw new TimeoutException("An expected event did not come.");
      }
    }

    /** Waits until the server holds Count clients. It adds a client after its OnConnect has
        run. */
    private static void ExpectClients(wclTcpServer Server, int Count)
    {
      if (!SpinWait.SpinUntil(() => Server.ClientsCount == Count, 10000))
        throw new TimeoutException("The server did not add the client.");
    }

    public static void Main()
    {
      uint Written;

      wclTcpServer Server = new wclTcpServer();
      Server.OnListen += (Sender, Args) => Console.WriteLine("server OnListen");
      Server.OnConnect += (Sender, Client, Error) =>
      {
        FServerClient = (wclTcpServerClient)Client;
        Signal("server OnConnect " + Code(Error));
      };
      Server.OnDisconnect += (Sender, Client, Reason) => Signal("server OnDisconnect " + Code(Reason));
      Server.OnData += (Sender, Client, Data) => Signal("server OnData " + Text(Data));
      Server.OnClosed += (Sender, Reason) => Console.WriteLine("server OnClosed " + Code(Reason));

      wclTcpClient Client = new wclTcpClient();
      Client.OnConnect += (Sender, Error) => Signal("client OnConnect " + Code(Error));
      Client.OnDisconnect += (Sender, Reason) => Signal("client OnDisconnect " + Code(Reason));
      Client.OnData += (Sender, Data) => Signal("client OnData " + Text(Data));

      // The server takes a free port; the client connects to it.
      Console.WriteLine("server Listen " + Code(Server.Listen(wclMessageProcessingMethod.mpAsync)));
      Console.WriteLine("second Listen " + Code(Server.Listen(wclMessageProcessingMethod.mpAsync)));
      Client.Port = Server.Port;

      Console.WriteLine("client Connect " + Code(Client.Connect(wclMessageProcessingMethod.mpAsync)));
      Expect(2);
      ExpectClients(Server, 1);
      Console.WriteLine("server ClientsCount " + Server.ClientsCount);

      // Data both ways.
      Console.WriteLine("client Write " + Code(Client.Write(Bytes("hello server"), out Written)));
      Expect(1);
      Console.WriteLine("server client Write " + Code(FServerClient.Write(Bytes("hello client"), out Written)));
      Expect(1);
      Console.WriteLine("client empty Write " + Code(Client.Write(new byte[0], out Written)));

      // A processor on each side takes the data instead of OnData and answers through its Write.
      wclExampleServerClientProcessor ServerProcessor = new wclExampleServerClientProcessor(FServerClient);
      ServerProcessor.OnProcessData += (Sender, Data) =>
      {
        Console.WriteLine("server processor ProcessData " + Text(Data));
        if (Encoding.ASCII.GetString(Data) == "ping")
          Console.WriteLine("server processor Write " + Code(ServerProcessor.Send(Bytes("pong"))));
        FEvents.Release();
      };
      wclExampleClientProcessor ClientProcessor = new wclExampleClientProcessor(Client);
      ClientProcessor.OnProcessData += (Sender, Data) =>
      {
        Console.WriteLine("client processor ProcessData " + Text(Data));
        Console.WriteLine("client processor Write " + Code(ClientProcessor.Send(Bytes("thanks"))));
        FEvents.Release();
      };
      Console.WriteLine("client Write " + Code(Client.Write(Bytes("ping"), out Written)));
      Expect(3);
      ClientProcessor.Dispose();
      ServerProcessor.Dispose();

      // The client disconnects.
      Console.WriteLine("client Disconnect " + Code(Client.Disconnect()));
      Expect(2);
      Console.WriteLine("server ClientsCount " + Server.ClientsCount);

      // A client connects again and the server closes, disconnecting it.
      Console.WriteLine("client Connect " + Code(Client.Connect(wclMessageProcessingMethod.mpAsync)));
      Expect(2);
      ExpectClients(Server, 1);
      Console.WriteLine("server Close " + Code(Server.Close()));
      Expect(2);
      Console.WriteLine("second Close " + Code(Server.Close()));

      // Nothing listens on the port now: the connect fails through OnConnect.
      Console.WriteLine("client Connect " + Code(Client.Connect(wclMessageProcessingMethod.mpAsync)));
      Expect(1);
      Console.WriteLine("client State " + Client.State);
    }
  }
}
