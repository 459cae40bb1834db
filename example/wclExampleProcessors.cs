using wclCommunication;

namespace wclCommunicationExample
{
  /** Client side processor: hands received data to OnProcessData and writes through its own
      Write. */
  public class wclExampleClientProcessor : wclCustomClientDataProcessor
  {
    /** Raised with each piece of received data. */
    public event wclConnectionDataEvent OnProcessData;

    /** Class constructor.
      @param Connection Client connection for writing, or null to write through OnWrite. */
    public wclExampleClientProcessor(wclClientDataConnection Connection)
      : base(Connection)
    {
      this.OnProcessData = null;
    }

    /** Passes received data on to OnProcessData. */
    public override void ProcessData(byte[] Data)
    {
      if (this.OnProcessData != null)
        this.OnProcessData(this, Data);
    }

    /** Writes data through the processor.
      @param Data Data for writing.
      @return Zero if successful, an error code otherwise. */
    public int Send(byte[] Data)
    {
      return this.Write(Data);
    }
  }

  /** Server side processor: hands data received from a client to OnProcessData and writes through
      its own Write. */
  public class wclExampleServerClientProcessor : wclCustomServerClientDataProcessor
  {
    /** Raised with each piece of received data. */
    public event wclConnectionDataEvent OnProcessData;

    /** Class constructor.
      @param Connection Server's client connection for writing, or null to write through
      OnWrite. */
    public wclExampleServerClientProcessor(wclServerClientDataConnection Connection)
      : base(Connection)
    {
      this.OnProcessData = null;
    }

    /** Passes received data on to OnProcessData. */
    public override void ProcessData(byte[] Data)
    {
      if (this.OnProcessData != null)
        this.OnProcessData(this, Data);
    }

    /** Writes data through the processor.
      @param Data Data for writing.
      @return Zero if successful, an error code otherwise. */
    public int Send(byte[] Data)
    {
      return this.Write(Data);
    }
  }
}
