/*
 * Defines the messages a connection posts to its own receiver so that results from the connection
 * thread are handled on the receiver side. Data messages carry received bytes, the connect message
 * carries the result of the connect attempt, and the disconnect message carries a close reason.
 * The receiving `MessageReceived` overrides dispatch on `Category` and `Id`. The accept message
 * pairs an event with a shared result holder so that a handler can hand a result back to a waiting
 * thread.
 */
using wclSync;

namespace wclCommunication
{
  /// <summary>
  /// The IDs below are compared with `Message.Id` in `MessageReceived` overrides, so each must stay
  /// distinct within the connection category.
  /// </summary>
  internal abstract class wclConnectionMessage : wclCommon.wclConnectionCategoryMessage
  {
    /// <summary>Base connection message ID.</summary>
    public const byte WCL_MSG_ID_CONNECTION_BASE = 0x00;
    /// <summary>A connection has some data.</summary>
    public const byte WCL_MSG_ID_CONNECTION_DATA = 0x01;
    /// <summary>Client has been connected or failed on connect.</summary>
    public const byte WCL_MSG_ID_CONNECTION_CLIENT_CONNECT = 0x02;
    /// <summary>Client has been disconnected.</summary>
    public const byte WCL_MSG_ID_CONNECTION_CLIENT_DISCONNECT = 0x03;
    /// <summary>Accept client as client connection.</summary>
    public const byte WCL_MSG_ID_CONNECTION_CLIENT_ACCEPT = 0x04;

    public wclConnectionMessage(byte Id)
      : base(Id)
    {
    }
  }

  /** Connection has some data. */
  internal class wclConnectionDataMessage : wclConnectionMessage
  {
    private readonly byte[] FData;
    
    /// <summary>
    /// Throws on null or empty data, so callers of `NotifyDataReceived` must pass at least one
    /// byte. The array is kept by reference, not copied.
    /// </summary>
    public wclConnectionDataMessage(byte[] Data)
      : base(WCL_MSG_ID_CONNECTION_DATA)
    {
      if (Data == null)
        throw new wclCommon.wclEInvalidArgument("The Data parameter can not be nil.");
      if (Data.Length == 0)
        throw new wclCommon.wclEInvalidArgument("The Size parameter can not be 0.");

      this.FData = Data;
    }

    public byte[] Data { get { return this.FData; } }
  }

  /** Client connect action is completed, */
  internal class wclClientConnectMessage : wclConnectionMessage
  {
    private readonly int FError;
    
    /// <summary>
    /// A success code moves a connecting client to connected. Any other code makes
    /// `MessageReceived` disconnect with that code as the reason.
    /// </summary>
    public wclClientConnectMessage(int Error)
      : base(WCL_MSG_ID_CONNECTION_CLIENT_CONNECT)
    {
      this.FError = Error;
    }

    public int Error { get { return this.FError; } }
  }

  /** Client connection is closed */
  internal class wclClientDisconnectMessage : wclConnectionMessage
  {
    private readonly int FReason;
    
    public wclClientDisconnectMessage(int Reason)
      : base(WCL_MSG_ID_CONNECTION_CLIENT_DISCONNECT)
    {
      this.FReason = Reason;
    }

    public int Reason { get { return this.FReason; } }
  }

  /** Accept a client as a client connection. */
  internal class wclClientConnectionAcceptMessage : wclConnectionMessage
  {
    /// <summary>
    /// A class rather than a plain int, so a result written through this message is seen by every
    /// holder of the same wrapper.
    /// </summary>
    public class ResultWrapper
    {
      public int Result;
    }

    private wclEvent FEvent;
    private object FParams;
    private ResultWrapper FRes;

    /// <summary>
    /// The message owns the event and disposes it here.
    /// </summary>
    protected override void Free()
    {
      this.FEvent.Dispose(); this.FEvent = null;
      this.FParams = null;
      this.FRes = null;
    }

    public wclClientConnectionAcceptMessage(wclEvent Event, ResultWrapper Res, object Params)
      : base(WCL_MSG_ID_CONNECTION_CLIENT_ACCEPT)
    {
      if (Event == null)
        throw new wclCommon.wclEInvalidArgument("Event object must be specified.");
      if (Res == null)
      {
        // The event is disposed before throwing because ownership was passed in and no message
        // will exist to free it.
        Event.Dispose();
        throw new wclCommon.wclEInvalidArgument("A pointer to a result must be valid.");
      }

      this.FRes = Res;
      this.FEvent = Event;
      this.FParams = Params;
    }

    /// <summary>
    /// The result is stored before the event is set, so a thread woken by the event reads the final
    /// value.
    /// </summary>
    public void SetRes(int Res)
    {
      this.FRes.Result = Res;
      this.FEvent.SetEvent();
    }

    public object Params { get { return this.FParams; } }
  }
}
