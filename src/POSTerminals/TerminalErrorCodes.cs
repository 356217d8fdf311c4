namespace POSServer.POSTerminals
{
  //===========================================================================
  //Terminal.Error.Code Enumeration
  //string Terminal.Error.Code.SIGN_OUT (Value – “SIGN_OUT”)
  //The MP500Lc Terminal is signed out (after a T1 or Settlement).
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.UNFINISHED_TRANSACTION 
  //(Value – “UNFINISHED_TRANSACTION”)
  //The MP500Lc Terminal has an incomplete transaction on it. Bring it to 
  //completion using “GetLast” low level method.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.NO_DEVICE (Value – “NO_DEVICE”)
  //The USB device has been unplugged 
  //or the COM port has been released by some other process.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.COM_PORT (Value – “COM_PORT”)
  //USB enabled COM port could not be opened. Make sure that no other process 
  //has access to the device.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.NO_TOKEN (Value – “NO_TOKEN”)
  //JWT Token is missing. Connection to the terminal may not have initiated.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.TIMEOUT (Value – “TIMEOUT”)
  //The operation timed out. The cardholder may have punched in a wrong PIN 
  //multiple times.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.ISSUE (Value – “ISSUE”)
  //The terminal has encountered an issue and you may need to call the 
  //support service.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.NOT_SUPPORTED_CARD 
  //(Value – “NOT_SUPPORTED_CARD”)
  //The card used is not supported. Please try another card.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.PRE_AUTH (Value – “PRE_AUTH”)
  //Not implemented.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.GENERATE_TOKEN (Value – “GENERATE_TOKEN”)
  //Not implemented.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.MULTIPLE_TIP_TOKEN 
  //(Value – “MULTIPLE_TIP_TOKEN”)
  //Not implemented.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.UNKNOWN (Value – “UNKNOWN”)
  //Unknown error has occurred.
  //---------------------------------------------------------------------------
  //string Terminal.Error.Code.UNKNOWN_2 (Value – “UNKNOWN2”)
  //Unknown error type found when trying to add card.
  //===========================================================================

  public class TerminalErrorCodes
  {
    /// <summary>
    /// The constructor takes no arguments and sets no state, so every instance is identical and
    /// holds nothing. The codes listed above are plain string values. UNKNOWN_2 is carried as
    /// "UNKNOWN2", with no underscore. "NOT_SUPPORTED_CARD" and "TIMEOUT" also appear as
    /// Terminal.Error values, so the string alone does not say which enumeration it came from.
    /// </summary>
    public TerminalErrorCodes() { }
  }
}
