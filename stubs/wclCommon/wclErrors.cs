// Stand-in for the maker's common library: its base exceptions and error codes.

using System;

namespace wclCommon
{
  /** Common error codes. */
  public static class wclErrors
  {
    /** The operation completed successfully. */
    public const int WCL_E_SUCCESS = 0x00000000;
    /** An argument is not valid. */
    public const int WCL_E_INVALID_ARGUMENT = 0x00010000;
    /** Memory can not be allocated. */
    public const int WCL_E_OUTOFMEMORY = 0x00010001;
  }

  /** Base class of all exceptions. */
  public class wclException : Exception
  {
    /** Class constructor.
      @param message Exception message. */
    public wclException(string message)
      : base(message)
    {
    }
  }

  /** An argument is not valid. */
  public class wclEInvalidArgument : wclException
  {
    /** Class constructor.
      @param message Exception message. */
    public wclEInvalidArgument(string message)
      : base(message)
    {
    }
  }
}
