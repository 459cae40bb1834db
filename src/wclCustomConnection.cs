using System.Threading;
using wclCommon;

namespace wclCommunication
{
  /** Base class for all connections. */
  public abstract class wclCustomConnection
  {
    private object FCS;
    private wclMessageReceiver FReceiver;
    private int FThreadId;

    /** Used for access to inner structures. */
    protected object CS { get { return this.FCS; } }
    /** Information messages processing method. */
    public wclMessageProcessingMethod MessageProcessing { get { return this.FReceiver.Method; } }
    /** Messages receiver. */
    public wclMessageReceiver Receiver { get { return this.FReceiver; } }
    /** Component owner thread ID. */
    public int ThreadId { get { return this.FThreadId; } }

    /** Class constructor. */
    public wclCustomConnection()
    {
      // CS guards state in derived classes. Receiver messages are routed to the virtual
      // MessageReceived.
      this.FCS = new object();
      this.FReceiver = new wclMessageReceiver();
      this.FReceiver.OnMessage += this.MessageReceived;

      // Records the id of the thread that created the connection.
      this.FThreadId = Thread.CurrentThread.ManagedThreadId;
    }

    /** Processes a received messages.
      @param Message Message being processed. */
    protected virtual void MessageReceived(wclMessage Message)
    {
    }
  }
}
