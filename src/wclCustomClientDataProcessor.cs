namespace wclCommunication
{
  /** Custom data processor which uses client data connection for performing data reading and writing. */
  public abstract class wclCustomClientDataProcessor : wclCustomDataProcessor
  {
    /// <summary>
    /// Returns a client connection for writing.
    /// </summary>
    public wclClientDataConnection Connection { get { return this.FConnection; } }
    
    private wclClientDataConnection FConnection;
    /// <summary>
    /// Remembers that a connection was given. After Free clears it, writes fail instead of falling
    /// back to OnWrite.
    /// </summary>
    private bool FConnectionSet;

    /// <summary>
    /// Frees the processor.
    /// </summary>
    protected override void Free()
    {
      if (this.FConnection != null)
      {
        // Detaches from the connection so received data stops reaching this processor. A
        // processor attached later stays.
        if (this.FConnection.FProcessor == this)
          this.FConnection.FProcessor = null;
        this.FConnection = null;
      }
    }
    /// <summary>
    /// Writes data on the connection.<br>
    /// When a connection has not been set then OnWrite event callback is executed.
    /// </summary>
    /// <param name="Data">Data to be written.</param>
    /// <param name="Written">How many bytes were actually written.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    protected override int WriteData(byte[] Data, out uint Written)
    {
      if (this.FConnection != null)
        return this.FConnection.Write(Data, out Written);
      
      if (this.FConnectionSet)
      {
        Written = 0;
        return wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
      }

      int Res;
      this.DoWrite(Data, out Written, out Res);
      return Res;
    }

    /// <summary>
    /// Class constructor.
    /// </summary>
    /// <param name="Connection">Client connection for writing.</param>
    public wclCustomClientDataProcessor(wclClientDataConnection Connection)
    {
      this.FConnection = Connection;
      this.FConnectionSet = (this.FConnection != null);
      // Attaching replaces any processor the connection already had.
      if (this.FConnectionSet)
        this.FConnection.FProcessor = this;
    }
  }
}
