namespace wclCommunication
{
  /// <summary>
  /// Custom data processor for data transferring over server's clients data connection.
  /// </summary>
  public abstract class wclCustomServerClientDataProcessor : wclCustomDataProcessor
  {
    /// <summary>
    /// Returns a connection for writing.
    /// </summary>
    public wclServerClientDataConnection Connection { get { return this.FConnection; } }
    
    private wclServerClientDataConnection FConnection;
    /// <summary>
    /// Remembers that a connection was given. After Free clears it, writes fail instead of falling
    /// back to OnWrite.
    /// </summary>
    private bool FConnectionSet;

    /// <summary>
    /// Frees all resources.
    /// <para>Sets connection to <c>null</c>.</para>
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
    /// Writes a data either on connection or executes OnWrite event.
    /// </summary>
    /// <param name="Data">Data for writing.</param>
    /// <param name="Written">Returns how many bytes were written.</param>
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
    /// <param name="Connection">Connection for writing the data.</param>
    public wclCustomServerClientDataProcessor(wclServerClientDataConnection Connection)
    {
      this.FConnection = Connection;
      this.FConnectionSet = (this.FConnection != null);
      // Attaching replaces any processor the connection already had.
      if (this.FConnectionSet)
        this.FConnection.FProcessor = this;
    }
  }
}
