namespace POSServer.POSTerminals
{
  //===========================================================================
  //Terminal.Error Enumeration
  //string Terminal.Error.UNKNOWN (Value – “UNKNOWN”)
  //Unknown error.
  //---------------------------------------------------------------------------
  //string Terminal.Error.CARD_NOT_FOUND (Value – “CARD_NOT_FOUND”)
  //Card could not be read.
  //---------------------------------------------------------------------------
  //string Terminal.Error.TRANSMISSION_ERROR (Value – “TRANSMISSION_ERROR”)
  //A problem encountered while communicating with the Payment Gateway 
  //for this transaction.
  //---------------------------------------------------------------------------
  //string Terminal.Error.IO_ERROR (Value – “IO_ERROR”)
  //The USB device seemed to be disconnected or the 
  //COM port could not be accessed.
  //---------------------------------------------------------------------------
  //string Terminal.Error.CANCELED (Value – “CANCELED”)
  //The operation was canceled either by the cardholder or by the POS software.
  //---------------------------------------------------------------------------
  //string Terminal.Error.NOT_SUPPORTED_CARD 
  //(Value – “NOT_SUPPORTED_CARD”)
  //The card used is not supported. Please try another card.
  //---------------------------------------------------------------------------
  //string Terminal.Error.TIMEOUT (Value – “TIMEOUT”)
  //The operation timed out. The cardholder may have punched in a wrong 
  //PIN multiple times.
  //===========================================================================

  public class TerminalErrors
  {
    /// <summary>
    /// Takes no arguments and sets no state. "CANCELED" here shares its value with
    /// Terminal.Result.CANCELED. "UNKNOWN", "NOT_SUPPORTED_CARD" and "TIMEOUT" share theirs with
    /// Terminal.Error.Code, so a bare value needs its source to be read correctly.
    /// </summary>
    public TerminalErrors() { }
  }
}
