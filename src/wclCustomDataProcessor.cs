using System;

namespace wclCommunication
{
  /** Writes data on the connection with \ref OnWrite event support.<br>
      Base class for performing data processing, typically used for data encryption and/or data compression. */
  public abstract class wclCustomDataProcessor : IDisposable
  {
    /** This event is called every time when a data is about writing. */
    public event wclDataProcessorWriteEvent OnWrite;
    private bool FDisposed;

    /// <summary>
    /// The procedure frees all allocated resources.
    /// </summary>
    protected abstract void Free();
    /// <summary>
    /// Writes the data.<br>
    /// Used in derived classes to write a processed data on the connection.
    /// </summary>
    /// <param name="Data">The data for writing.</param>
    /// <param name="Written">Returns how many bytes were written.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    protected abstract int WriteData(byte[] Data, out uint Written);
    /**
      <p><b>ProcessData</b> performs data processing and should be used when a data has been received.</p>
      @param Data Data for processing.
    */
    public abstract void ProcessData(byte[] Data);
    
    private void Dispose(bool Disposing)
    {
      // Free runs at most once, whether reached through Dispose or the finalizer.
      if (this.FDisposed)
        return;

      this.Free();
      this.FDisposed = true;
    }
    /// <summary>
    /// Writes a data.<br>
    /// This callback executes the OnWrite event.
    /// </summary>
    /// <param name="Data">Data for writing.</param>
    /// <param name="Written">Returns how many bytes were written.</param>
    /// <param name="WriteResult">If this parameter is equal to zero then data was written otherwise an error code on writing.</param>
    protected virtual void DoWrite(byte[] Data, out uint Written, out int WriteResult)
    {
      if (this.OnWrite != null)
        this.OnWrite(this, Data, out Written, out WriteResult);
      else
      {
        // Without an OnWrite handler the write fails with an error code and nothing is written.
        Written = 0;
        WriteResult = wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
      }
    }
    /// <summary>
    /// Writes Data on connection.<br>
    /// After data processing use this function for writing data on the connection.
    /// </summary>
    /// <param name="Data">Data for writing.</param>
    /// <returns>Zero on success or error code on any error.</returns>
    protected int Write(byte[] Data)
    {
      if ((Data == null) || (Data.Length == 0))
        return wclCommon.wclErrors.WCL_E_INVALID_ARGUMENT;

      uint Begin = 0;
      int Res = wclCommon.wclErrors.WCL_E_SUCCESS;
      // Writes the unwritten tail until everything is written or an error occurs. For example,
      // with 100 bytes and 60 written first, Begin becomes 60 and the next pass writes 40.
      while ((Begin < Data.Length) && (Res == wclCommon.wclErrors.WCL_E_SUCCESS))
      {
        uint Part;
        // Each pass copies the remainder, because WriteData takes a whole array.
        byte[] DataPart = new byte[Data.Length - Begin];
        Array.Copy(Data, Begin, DataPart, 0, Data.Length - Begin);
        
        Res = this.WriteData(DataPart, out Part);
        if (Res == wclCommon.wclErrors.WCL_E_SUCCESS)
        {
          Begin += Part;
          // A write that succeeds without writing anything would be repeated forever.
          if (Part == 0)
            Res = wclConnectionErrors.WCL_E_CONNECTION_UNEXPECTED;
        }
      }

      return Res;
    }

    /// <summary>
    /// Class constructor.
    /// </summary>
    public wclCustomDataProcessor()
    {
      this.OnWrite = null;
      
      this.FDisposed = false;
    }
    /// <summary>
    /// Class destructor.
    /// </summary>
    ~wclCustomDataProcessor()
    {
      this.Dispose(false);
    }

    /// <summary>
    /// Disposes the object.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      // After an explicit Dispose the finalizer is not needed.
      GC.SuppressFinalize(this);
    }
  }
}
