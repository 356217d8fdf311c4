namespace POSServer.POSTerminals;
//===========================================================================
//Terminal.Result Enumeration
//string Terminal.Result.FAILED (Value – “FAILED”)
//The requested operation failed. It could be a problem with the payment 
//gateway, terminal or the parameters provides with the request.
//---------------------------------------------------------------------------
//string Terminal.Result.BUSY (Value – “BUSY”)
//The terminal is not able to process the request as it is in the middle 
//of some other operation.
//---------------------------------------------------------------------------
//string Terminal.Result.CANCELED (Value – “CANCELED”)
//The operation was canceled either by the cardholder or by the POS software
//via “cancelTransactionV3” method.
//---------------------------------------------------------------------------
//string Terminal.Result.SUCCESS (Value – “SUCCESS”)
//Operation Completed Successfully.
//===========================================================================

public class TerminalResults
{
  /// <summary>
  /// Takes no arguments and sets no state. Of the four values above, only "SUCCESS" reports a
  /// completed operation, and "CANCELED" also appears as a Terminal.Error value.
  /// </summary>
  public TerminalResults() { }
}
