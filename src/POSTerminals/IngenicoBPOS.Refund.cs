/*
 * Runs a refund on the payment terminal and packs the outcome into a BaseResponseDTO, which is
 * logged as JSON and returned. A null request returns a ValueIsNullOrEmpty response at once. If
 * the channel for config.mode cannot be opened, the error comes from getStatusCode and the
 * terminal's last error fields. Otherwise Refund is sent and judged by ReturnValues; when
 * isConfirmEnabled, a Confirm follows and its result sets the final code.
 */
using POSServer.Interface;
using static POSServer.Interface.POSCode;
using Serilog;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;

namespace POSServer.POSTerminals
{

	public partial class IngenicoBPOS: POSInterfaceBase
	{

		public override BaseResponseDTO Refund(PerformVoidDTO value)
		{
			Log.Information("Start run command \"Refund\"");

			BaseResponseDTO Response= new BaseResponseDTO();

			if (value == null)
			{
				Response.success = false;
				Response.code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
				Response.error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en");
				return Response;
			}
			if (CommOpenByType(config.mode))
			{
				try
				{
					// byte.Parse throws on a merchant_id that is not a number from 0 to 255, such
					// as "300"; the outer catch then returns code 500.
					POSTerminal.Refund(value.amount, value.discount, byte.Parse(value.merchant_id), value.rrn);
					var returned = ReturnValues();
					if (returned.success)
					{
						Response.success = true;
						// This is the refund's code; a successful Confirm below may replace it.
						Response.code = POSTerminal.LastErrorCode;
						Response.result = returned.result;
						if (isConfirmEnabled)
						{
							Log.Information("Runing command \"Confirm\"");
							POSTerminal.Confirm();
							returned = ReturnValues();
							if (returned.success)
							{
								Response.success = true;
								try
								{
									// When LastErrorCode is 4 and ResponseCode is 8 or 1008, the
									// reported code is forced to 0.
									if ((int)POSTerminal.LastErrorCode == 4 && ((ulong)POSTerminal.ResponseCode == 8 || (ulong)POSTerminal.ResponseCode == 1008)) Response.code = 0;
									else
									{
										int code = 0;
										// If the text of LastErrorCode does not parse as an int,
										// the code set after the refund step is kept.
										if (int.TryParse(POSTerminal.LastErrorCode.ToString(), out code)) Response.code = code;
									}
								}
								catch (Exception ex)
								{
									Log.Fatal(ex.Message ?? "");
								}
							}
							else
							{
								Response.success = false;
								POSCode.Status statusCode = getStatusCode();
								// A None status is reported as ResultCodeIsUnknown, for both the
								// code and the text.
								Response.code = POSCode.Code(statusCode == Status.None ? Status.ResultCodeIsUnknown : statusCode);
								Response.error = POSCode.Description(statusCode == Status.None ? Status.ResultCodeIsUnknown : statusCode, "en");
								Response.msg = Response.error;
							}
						}
					}
					else
					{
						Response.success = false;
						POSCode.Status statusCode = getStatusCode();
						if (statusCode == Status.None)
						{
							Response.code = POSCode.Code(Status.ResultCodeIsUnknown);
							// For example, with LastErrorCode 4 and a blank description, the text
							// reads "ResponseCode=<value> : Unknown error".
							Response.error = (POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") + " " + (String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": Unknown error" : $": {POSTerminal.LastErrorDescription}");
						}
						else
						{
							Response.code = POSCode.Code(statusCode);
							Response.error = POSCode.Description(statusCode, "en");
							if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) Response.error = $"{Response.error}. {POSTerminal.LastErrorDescription}";
						}
						Response.msg = Response.error;
						// The terminal is told to cancel after a failed refund, but not after a
						// failed Confirm.
						POSTerminal.Cancel();
					}
				}
				catch (Exception ex)
				{
					Response.success = false;
					Response.code = 500;
					Response.error = $"{ex.HResult} : {ex.Message}";
					Response.msg = Response.error;
				}
				// Being outside the try, CommClose runs after both a normal finish and a caught
				// exception.
				POSTerminal.CommClose();
			}
			else
			{
				Response.success = false;
				POSCode.Status statusCode = getStatusCode();
				if (statusCode == Status.None)
				{
					Response.code = POSCode.Code(Status.ResultCodeIsUnknown);
					// Same message rule as a failed refund, but no Cancel is sent, since the
					// channel never opened.
					Response.error = (POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") + " " + (String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": Unknown error" : $": {POSTerminal.LastErrorDescription}");
				}
				else
				{
					Response.code = POSCode.Code(statusCode);
					Response.error = POSCode.Description(statusCode, "en");
					if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) Response.error = $"{Response.error}. {POSTerminal.LastErrorDescription}";
				}
				Response.msg = Response.error;
			}
			Log.Information("Return: " + JsonConvert.SerializeObject(Response));
			return Response;
		}
	}
}
