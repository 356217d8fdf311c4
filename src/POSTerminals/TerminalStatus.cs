namespace POSServer.POSTerminals
{
  //===========================================================================
  //Terminal.Status Enumeration 
  //string Terminal.Status.NONE (Value – “NONE”)
  //Error occurred when trying to get the status. If the USB device is 
  //disconnected, this status is returned.
  //---------------------------------------------------------------------------
  //string Terminal.Status.CONNECTING (Value – “CONNECTING”)
  //This status is returned when the application attempts to create COM port 
  //and get the JWT token.
  //---------------------------------------------------------------------------
  //string Terminal.Status.IDLE (Value – “IDLE”)
  //The terminal is ready for transactions.
  //---------------------------------------------------------------------------
  //string Terminal.Status.PROCESSING (Value – “PROCESSING”)
  //The terminal is processing a transaction.
  //---------------------------------------------------------------------------
  //string Terminal.Status.NETWORK_ISSUE (Value – “NETWORK_ISSUE”)
  //The terminal seems to have difficulty connecting to the Payment Gateway.
  //---------------------------------------------------------------------------
  //string Terminal.Status.ERROR (Value – “ERROR”)
  //The terminal may require addition support.
  //===========================================================================

  public class TerminalStatus
  {
    /// <summary>
    /// Takes no arguments and sets no state. "NONE" means reading the status itself failed, for
    /// example after the USB device is disconnected, not that the terminal is idle. "IDLE" is the
    /// only status documented as ready for transactions.
    /// </summary>
    public TerminalStatus() { }
  }
}
