using POSSrv.Interface;
using System;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Serilog;

namespace POSSrv
{
    public partial class Ingenico_Desk3200 : IPOSInterface
    {
        public BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");

            BaseResponseDTO BaseObject = new BaseResponseDTO();

            if (value == null)
            {
                BaseObject.success = false;
                BaseObject.code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
                BaseObject.error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en");
                return BaseObject;
            }
            else
            {
                if (CommOpenByType(config.mode))
                {
                    try
                    {
                        POSTerminal.Void(value.invoicenum, byte.Parse(value.merchant_id));
                        BaseResponseDTO BaseObject2 = ReturnValues();
                        if (BaseObject2.success == true)
                        {
                            BaseObject.success = true;
                            BaseObject.code = POSTerminal.LastErrorCode;
                            BaseObject.result = BaseObject2.result;
                        }
                        else
                        {
                            BaseObject.success = false;

                            if (POSTerminal.LastStatMsgCode == 0)
                            {
                                BaseObject.code = POSTerminal.LastErrorCode;
                                BaseObject.error = POSTerminal.LastErrorDescription == null ? string.Empty : POSTerminal.LastErrorDescription;
                            }
                            else
                            {
                                BaseObject.code = POSTerminal.LastStatMsgCode;
                                BaseObject.error = POSTerminal.LastStatMsgDescription == null ? string.Empty : POSTerminal.LastStatMsgDescription;
                            }

                            POSTerminal.Cancel();
                        }
                    }
                    catch (Exception ex)
                    {
                        BaseObject.success = false;
                        BaseObject.code = ex.HResult;
                        BaseObject.error = ex.Message;
                    }

                    POSTerminal.CommClose();
                }
                else
                {
                    BaseObject.success = false;
                    BaseObject.code = POSTerminal.LastErrorCode;
                    BaseObject.error = POSTerminal.LastErrorDescription;
                }

                return BaseObject;
            }
        }
    }
}
