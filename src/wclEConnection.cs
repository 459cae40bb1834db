#region Description
/****************
Communication framework

Exceptions classes for connections

v7.9
****************/
#endregion

using System;

namespace wclCommunication
{
  /// <summary>
  /// Base exception class for all communication exceptions.
  /// </summary>
  public class wclEConnection : wclCommon.wclException
  {
    /** Class constructor.
      @param message Exception message. */
    public wclEConnection(string message)
      : base(message)
    {
    }
  }

  /// <summary>
  /// Client connection exception.
  /// </summary>
  public class wclEClientConnection : wclEConnection
  {
    /** Class constructor.
      @param message Exception message. */
    public wclEClientConnection(string message)
      : base(message)
    {
    }
  }

  /// <summary>
  /// Client connection is active.
  /// </summary>
  public class wclEClientActive : wclEClientConnection
  {
    /** Class constructor.
      @param message Exception message. */
    public wclEClientActive(string message)
      : base(message)
    {
    }
  }

  /// <summary>
  /// Server connection exception.
  /// </summary>
  public class wclEServerConnection : wclEConnection
  {
    /** Class constructor.
      @param message Exception message. */
    public wclEServerConnection(string message)
      : base(message)
    {
    }
  }

  /// <summary>
  /// Server is active.
  /// </summary>
  public class wclEServerActive : wclEServerConnection
  {
    /** Class constructor.
      @param message Exception message. */
    public wclEServerActive(string message)
      : base(message)
    {
    }
  }

  /// <summary>
  /// Server client connection exception.
  /// </summary>
  public class wclEServerClientConnection : wclEServerConnection
  {
    /** Class constructor.
      @param message Exception message. */
    public wclEServerClientConnection(string message)
      : base(message)
    {
    }
  }
}
