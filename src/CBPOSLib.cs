/*
 * Loads a native point-of-sale library and exposes its exported functions as public delegate
 * fields of CBPOSLib_Delegate. The constructor loads the library through a shared static loader.
 * LinkDelegateWithNativeMethods then uses reflection to find each public delegate-typed field,
 * looks up the export named "BPOSLib_" plus that field's name, and stores a marshalled delegate in
 * the field. InitializeBPOS is called only after that binding pass returns true. Fields whose
 * export is not bound stay null, so callers must check before invoking them. A static instance
 * counter makes the finalizer call UninitializeBPOS only when the count drops to zero, and each
 * instance then frees its own library handle.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;

namespace DllLoadUtils
{
    /// <summary>
    /// Each public delegate field is both the call entry point and the binding target, so adding a
    /// field of a delegate type automatically makes the binder look for a matching "BPOSLib_"
    /// export, with no other registration step.
    /// </summary>
    public class CBPOSLib_Delegate
    {

        #region DLL handlers loader and delegates declaration
        /// <summary>
        /// This loader is static and shared by every instance, and it is always the Linux
        /// implementation. Its GetProcAddress throws when dlsym reports an error, and the binding
        /// loop below catches that exception.
        /// </summary>
        private static IDllLoadUtils dllLoadUtils = new DllLoadUtilsLinux();
        /// <summary>
        /// Zero means nothing is loaded. The constructor stops early on zero, and the finalizer
        /// calls FreeLibrary only when the handle is non-zero.
        /// </summary>
        IntPtr dllHandle = IntPtr.Zero;
        /// <summary>
        /// Counts every constructed instance, including ones whose library failed to load.
        /// Interlocked is used because finalizers run on the finalizer thread, while constructors
        /// may run on any thread.
        /// </summary>
        static int instances = 0;
        /// <summary>
        /// Stays 0 when loading or binding fails, so a 0 here does not by itself show that
        /// InitializeBPOS actually ran.
        /// </summary>
        public int initializeStatus = 0;

        /// <summary>
        /// libraryName is passed straight to the loader. On Linux the loader first checks
        /// File.Exists, so the name must be a path that resolves from the current directory.
        /// </summary>
        public CBPOSLib_Delegate(string libraryName)
        {
            // The count is raised before loading, so the finalizer's decrement stays balanced even
            // when this constructor returns early.
            System.Threading.Interlocked.Increment(ref instances);
            dllHandle = dllLoadUtils.LoadLibrary(libraryName);
            // On a failed load every delegate field stays null and initializeStatus keeps its
            // default of 0.
            if (dllHandle == IntPtr.Zero) return;

            // Initialization is attempted only when binding completed without an exception, since
            // InitializeBPOS is one of the fields that binding fills in.
            if (LinkDelegateWithNativeMethods())
            {
                // Whatever integer the native initializer returns is kept as-is for callers to
                // inspect. No interpretation is applied here.
                initializeStatus = InitializeBPOS();
            } else {
                Console.WriteLine("Exception load delegates");
            }
        }

        /// <summary>
        /// Finalizers run in no guaranteed order, so the last instance to be finalized triggers the
        /// shared uninitialize, whichever instance that is.
        /// </summary>
        ~CBPOSLib_Delegate()
        {
            // Uninitialize is called before FreeLibrary. Once the library is closed, the delegate
            // would point at code that may no longer be mapped. It is skipped when this instance
            // never bound UninitializeBPOS.
            if (System.Threading.Interlocked.Decrement(ref instances) == 0 && UninitializeBPOS != null) UninitializeBPOS();
            // Each instance loaded the library itself, so each releases its own handle. The shared
            // uninitialize above depends only on the counter.
            if (dllHandle != IntPtr.Zero) dllLoadUtils.FreeLibrary(dllHandle);
            dllHandle = IntPtr.Zero;
        }

        
        //BPOSLib_InitializeBPOS_
        public delegate int _InitializeBPOS();
        /// <summary>
        /// No UnmanagedFunctionPointer attribute is given, so these delegates use the platform's
        /// default unmanaged calling convention. The "?" annotation is a nullable reference marker
        /// and does not change the field's runtime type, which the binder relies on.
        /// </summary>
        public _InitializeBPOS? InitializeBPOS = null;

        //BPOSLib_UninitializeBPOS_
        public delegate int _UninitializeBPOS();
        /// <summary>
        /// Read by the finalizer. When it is null, the last instance skips native uninitialization
        /// and still frees its handle.
        /// </summary>
        public _UninitializeBPOS? UninitializeBPOS = null;

        //BPOSLib_CommOpen_
        public delegate int _CommOpen( [MarshalAs(UnmanagedType.LPStr)]string sPort, uint nBaudRate );
        /// <summary>
        /// The port name is marshalled as a single-byte character string (LPStr) that is passed in
        /// only.
        /// </summary>
        public _CommOpen? CommOpen  = null;

        //BPOSLib_CommOpenTCP_
        public delegate int  _CommOpenTCP( [MarshalAs(UnmanagedType.LPStr)] string sIP, [MarshalAs(UnmanagedType.LPStr)] string sPort );
        /// <summary>
        /// Both the address and the port are passed as strings, unlike CommOpen, which passes its
        /// numeric baud rate as uint.
        /// </summary>
        public _CommOpenTCP? CommOpenTCP = null;
        
        //BPOSLib_CommOpenAuto_
        public delegate int _CommOpenAuto( uint nBaudRate );
        public _CommOpenAuto? CommOpenAuto = null;

        //BPOSLib_CommClose_
        public delegate int _CommClose();
        public _CommClose? CommClose = null;

        //BPOSLib_UseMac_
        public delegate int _UseMac(  byte type, [MarshalAs(UnmanagedType.LPStr)] /* Const */ string sKey );
        public _UseMac? UseMac = null;

        //BPOSLib_Confirm_
        public delegate int _Confirm();
        public _Confirm? Confirm = null;

        //BPOSLib_Cancel_
        public delegate int _Cancel();
        public _Cancel? Cancel = null;

        //BPOSLib_Purchase_
        public delegate int  _Purchase(  ulong ulAmount, ulong ulAddAmount, byte bMerchIdx );
        /// <summary>
        /// Purchase and Refund pass amounts as 64-bit ulong values. PurchaseService, Completion,
        /// Deposit, CashAdvance and CorrectTransaction pass 32-bit uint amounts.
        /// </summary>
        public _Purchase? Purchase = null;

        //BPOSLib_Refund_
        public delegate int _Refund(  ulong ulAmount, ulong ulAddAmount, byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)]string bsRRN );
        /// <summary>
        /// The reference number is passed as an input string here, whereas Completion passes its
        /// reference through a StringBuilder.
        /// </summary>
        public _Refund? Refund = null;

        //BPOSLib_Void_
        public delegate int _Void(  uint ulInvoiceNum, byte bMerchIdx );
        public _Void? Void = null;

        //BPOSLib_Settlement_
        public delegate int _Settlement( byte bMerchIdx );
        public _Settlement? Settlement = null;

        //BPOSLib_PrintBatchTotals_
        public delegate int _PrintBatchTotals( byte bMerchIdx );
        public _PrintBatchTotals? PrintBatchTotals = null;

        //BPOSLib_PurchaseService_
        public delegate int _PurchaseService(  byte bMerchIdx,  uint ulAmount, [MarshalAs(UnmanagedType.LPStr)]string bsServiceParams );
        public _PurchaseService? PurchaseService = null;

        // BPOSLib_SetErrorLang_
        public delegate int _SetErrorLang( byte bErrorLanguage);
        public _SetErrorLang? SetErrorLang = null;

        //BPOSLib_IdentifyCard_
        public delegate int _IdentifyCard( byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)]string bsCurrCode, byte bAccNumber  );
        public _IdentifyCard? IdentifyCard = null;

        //BPOSLib_LastResult_
        public delegate byte _LastResult();
        /// <summary>
        /// LastResult, LastErrorCode, TxnType and SignVerif return a byte, while most other getters
        /// return int.
        /// </summary>
        public _LastResult? LastResult = null;

        //BPOSLib_LastErrorCode_
        public delegate byte _LastErrorCode();
        public _LastErrorCode? LastErrorCode = null;

        //BPOSLib_ResponseCode_
        public delegate int _ResponseCode();
        public _ResponseCode? ResponseCode = null;

        //BPOSLib_DateTime_
        public delegate int _DateTime([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);
        /// <summary>
        /// The StringBuilder parameters on getters like this one act as output buffers. The
        /// marshaller sizes the native buffer from the builder's capacity and copies the text back
        /// after the call, so callers must allocate enough capacity beforehand. Inside this class,
        /// the field name DateTime hides the System.DateTime type.
        /// </summary>
        public _DateTime? DateTime = null;

        //BPOSLib_RRN_
        public delegate int _RRN([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _RRN? RRN = null;

        //BPOSLib_TxnType_
        public delegate byte _TxnType();
        public _TxnType? TxnType = null;

        //BPOSLib_TerminalID_
        public delegate int _TerminalID([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _TerminalID? TerminalID = null;

        //BPOSLib_MerchantID_
        public delegate int _MerchantID([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _MerchantID? MerchantID = null;

        //BPOSLib_AuthCode_
        public delegate int _AuthCode([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _AuthCode? AuthCode = null;

        //BPOSLib_LastErrorDescription_
        public delegate int _LastErrorDescription(StringBuilder sVal);
        /// <summary>
        /// Unlike most buffer parameters, this one has no MarshalAs attribute, so it uses the
        /// runtime's default StringBuilder marshalling.
        /// </summary>
        public _LastErrorDescription? LastErrorDescription = null;

        //BPOSLib_LastStatMsgCode_
        public delegate int _LastStatMsgCode();
        public _LastStatMsgCode? LastStatMsgCode = null;

        //BPOSLib_LastStatMsgDescription_
        public delegate int _LastStatMsgDescription(StringBuilder sVal);
        /// <summary>
        /// Carries no MarshalAs attribute, like LastErrorDescription.
        /// </summary>
        public _LastStatMsgDescription? LastStatMsgDescription = null;

        //BPOSLib_PAN_
        public delegate int _PAN([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _PAN? PAN = null;

        //BPOSLib_ExpDate_
        public delegate int _ExpDate([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _ExpDate? ExpDate = null;

        //BPOSLib_CardHolder_
        public delegate int _CardHolder([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _CardHolder? CardHolder = null;

        //BPOSLib_IssueName_
        public delegate int _IssueName([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _IssueName? IssueName = null;

        //BPOSLib_InvoiceNum_
        public delegate int _InvoiceNum();
        public _InvoiceNum? InvoiceNum = null;

        //BPOSLib_TotalsDebitAmt_
        public delegate int _TotalsDebitAmt();
        public _TotalsDebitAmt? TotalsDebitAmt = null;

        //BPOSLib_TotalsDebitNum_
        public delegate int _TotalsDebitNum();
        public _TotalsDebitNum? TotalsDebitNum = null;

        //BPOSLib_TotalsCreditAmt_
        public delegate int _TotalsCreditAmt();
        public _TotalsCreditAmt? TotalsCreditAmt = null;

        //BPOSLib_TotalsCreditNum_
        public delegate int _TotalsCreditNum();
        public _TotalsCreditNum? TotalsCreditNum = null;

        //BPOSLib_TotalsCancelledAmt_
        public delegate int _TotalsCancelledAmt();
        public _TotalsCancelledAmt? TotalsCancelledAmt = null;

        //BPOSLib_TotalsCancelledNum_
        public delegate int _TotalsCancelledNum();
        public _TotalsCancelledNum? TotalsCancelledNum = null;

        //BPOSLib_SignVerif_
        public delegate byte _SignVerif();
        public _SignVerif? SignVerif = null;

        //BPOSLib_Receipt_
        public delegate int _Receipt([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        /// <summary>
        /// Receipt text can be long, so the StringBuilder capacity the caller supplies bounds how
        /// much text can come back.
        /// </summary>
        public _Receipt? Receipt = null;

        //BPOSLib_emvAID_
        public delegate int _emvAID([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _emvAID? emvAID = null;

        //BPOSLib_EntryMode_
        public delegate int _EntryMode();
        public _EntryMode? EntryMode = null;

        //BPOSLib_TxnNum_
        public delegate int _TxnNum();
        public _TxnNum? TxnNum = null;

        //BPOSLib_Amount_
        public delegate int _Amount();
        public _Amount? Amount = null;

        //BPOSLib_AddAmount_
        public delegate int _AddAmount();
        public _AddAmount? AddAmount = null;

        //BPOSLib_TermStatus_
        public delegate int _TermStatus();
        public _TermStatus? TermStatus = null;

        //BPOSLib_Key_
        public delegate int _Key();
        public _Key? Key = null;

        //BPOSLib_Track3_
        public delegate int _Track3([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _Track3? Track3 = null;

        //BPOSLib_TrnStatus_
        public delegate int _TrnStatus();
        public _TrnStatus? TrnStatus = null;

        //BPOSLib_Currency_
        public delegate int _Currency([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _Currency? Currency = null;

        //BPOSLib_TrnBatchNum_
        public delegate int _TrnBatchNum();
        public _TrnBatchNum? TrnBatchNum = null;

        //BPOSLib_RNK_
        public delegate int _RNK([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _RNK? RNK = null;

        //BPOSLib_CurrencyCode_
        public delegate int _CurrencyCode([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _CurrencyCode? CurrencyCode = null;

        //BPOSLib_AddData_
        public delegate int _AddData([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _AddData? AddData = null;

        //BPOSLib_DiscountName_
        public delegate int _DiscountName([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _DiscountName? DiscountName = null;

        //BPOSLib_DiscountAttribute_
        public delegate int _DiscountAttribute();
        public _DiscountAttribute? DiscountAttribute = null;

        //BPOSLib_ECRDataTM_
        public delegate int _ECRDataTM([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _ECRDataTM? ECRDataTM = null;

        //BPOSLib_LibraryVersion_
        public delegate int _LibraryVersion([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _LibraryVersion? LibraryVersion = null;

        //BPOSLib_ScenarioData_
        public delegate int _ScenarioData([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _ScenarioData? ScenarioData = null;

        //BPOSLib_GetTxnNum_
        public delegate int _GetTxnNum();
        public _GetTxnNum? GetTxnNum = null;

        //BPOSLib_GetTxnDataByOrder_
        public delegate int _GetTxnDataByOrder(uint ulOrderNum);
        /// <summary>
        /// Selects a stored transaction by its order number. SelectApp, CloseApp and similar calls
        /// likewise take plain numeric or string arguments.
        /// </summary>
        public _GetTxnDataByOrder? GetTxnDataByOrder = null;

        //BPOSLib_GetTxnDataByInv_
        public delegate int _GetTxnDataByInv( uint ulInvoiceNum, byte bMerchIdx );
        public _GetTxnDataByInv? GetTxnDataByInv = null;

        //BPOSLib_GetBatchTotals_
        public delegate int _GetBatchTotals( byte bMerchIdx );
        public _GetBatchTotals? GetBatchTotals = null;

        //BPOSLib_CheckConnection_
        public delegate int _CheckConnection( byte bMerchIdx );
        public _CheckConnection? CheckConnection = null;

        //BPOSLib_ReqCurrReceipt_
        public delegate int _ReqCurrReceipt();
        public _ReqCurrReceipt? ReqCurrReceipt = null;

        //BPOSLib_PrintLastSettleCopy_
        public delegate int _PrintLastSettleCopy( byte bMerchIdx );
        public _PrintLastSettleCopy? PrintLastSettleCopy = null;

        //BPOSLib_PrintBatchJournal_
        public delegate int _PrintBatchJournal( byte bMerchIdx );
        public _PrintBatchJournal? PrintBatchJournal = null;

        //BPOSLib_ReqReceiptByInv_
        public delegate int _ReqReceiptByInv( uint ulInvoiceNum, byte bMerchIdx );
        public _ReqReceiptByInv? ReqReceiptByInv = null;

        //BPOSLib_SetControlMode_
        public delegate int _SetControlMode( bool isCtrlMode );
        /// <summary>
        /// A bool parameter with no MarshalAs attribute is marshalled by default as a 4-byte
        /// Win32-style BOOL.
        /// </summary>
        public _SetControlMode? SetControlMode = null;

        //BPOSLib_ReadKey_
        public delegate int _ReadKey( byte bTimeOut );
        public _ReadKey? ReadKey = null;

        //BPOSLib_DisplayText_
        public delegate int _DisplayText( byte bBeep );
        public _DisplayText? DisplayText = null;

        //BPOSLib_SetLine_
        public delegate int _SetLine(  byte bRow,  byte bCol,  [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsText,  byte bInvert );
        /// <summary>
        /// Here the StringBuilder carries input text to display, not an output buffer. The same
        /// applies to SetExtraPrintData, SetExtraXmlData, SendFile and StartScenario.
        /// </summary>
        public _SetLine? SetLine = null;

        //BPOSLib_ExchangeStatuses_
        public delegate int _ExchangeStatuses( byte bECRStatus );
        public _ExchangeStatuses? ExchangeStatuses = null;

        //BPOSLib_Completion_
        public delegate int _Completion( byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsRRN, uint ulInvoiceNum );
        public _Completion? Completion = null;

        //BPOSLib_ReadCard_
        public delegate int _ReadCard();
        public _ReadCard? ReadCard = null;

        //BPOSLib_Balance_
        public delegate int _Balance( byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsCurrCode, byte bAccNumber );
        public _Balance? Balance = null;

        //BPOSLib_Deposit_
        public delegate int _Deposit( byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsCurrCode, byte bAccNumber );
        public _Deposit? Deposit = null;

        //BPOSLib_POSGetInfo_
        public delegate int _POSGetInfo();
        public _POSGetInfo? POSGetInfo = null;

        //BPOSLib_POSExTransaction_
        public delegate int _POSExTransaction();
        public _POSExTransaction? POSExTransaction = null;

        //BPOSLib_SelectApp_
        public delegate int _SelectApp( [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsAppName, uint ulAppIdx );
        public _SelectApp? SelectApp = null;

        //BPOSLib_CloseApp_
        public delegate int _CloseApp();
        public _CloseApp? CloseApp = null;

        //BPOSLib_StartScenario_
        public delegate int _StartScenario(uint ulScenarioID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsScenarioData );
        public _StartScenario? StartScenario = null;

        //BPOSLib_SetExtraPrintData_
        public delegate int _SetExtraPrintData([MarshalAs(UnmanagedType.LPStr)] StringBuilder bsExtraPrintData);
        public _SetExtraPrintData? SetExtraPrintData = null;

        //BPOSLib_SetExtraXmlData_
        public delegate int _SetExtraXmlData([MarshalAs(UnmanagedType.LPStr)] StringBuilder bsExtraXmlData);
        public _SetExtraXmlData? SetExtraXmlData = null;

        //BPOSLib_useLogging
        public delegate int _useLogging( byte bLoggingLevel, [MarshalAs(UnmanagedType.LPStr)] string bsFilePath);
        /// <summary>
        /// This field starts with a lowercase letter, so its export is looked up as
        /// "BPOSLib_useLogging", matching the field name exactly.
        /// </summary>
        public _useLogging? useLogging = null;

        //BPOSLib_SendFile_
        public delegate int _SendFile([MarshalAs(UnmanagedType.LPStr)] StringBuilder bsFullPath, byte bECRDataType, byte bECRCommand);
        public _SendFile? SendFile = null;

        //BPOSLib_SetScreen_
        public delegate int _SetScreen(uint ulScreenNumber);
        public _SetScreen? SetScreen = null;

        //BPOSLib_CorrectTransaction_
        public delegate int _CorrectTransaction(uint ulAmount, uint ulAddAmount);
        public _CorrectTransaction? CorrectTransaction = null;

        //BPOSLib_CashAdvance_
        public delegate int _CashAdvance(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)] StringBuilder sCurrCode, byte bAccNumber);
        public _CashAdvance? CashAdvance = null;

        //BPOSLib_ReadBankCard_
        public delegate int _ReadBankCard();
        public _ReadBankCard? ReadBankCard = null;

        //BPOSLib_FlagAcquirer_
        public delegate int _FlagAcquirer();
        public _FlagAcquirer? FlagAcquirer = null;

        //BPOSLib_CryptedData_
        public delegate int _CryptedData([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _CryptedData? CryptedData = null;

        //BPOSLib_ExtraCardData_
        public delegate int _ExtraCardData([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _ExtraCardData? ExtraCardData = null;

        //BPOSLib_Ping_
        public delegate int _Ping();
        public _Ping? Ping = null;

        //BPOSLib_CheckTerminal_
        public delegate int _CheckTerminal();
        public _CheckTerminal? CheckTerminal = null;

        //BPOSLib_ReqDataFile_
        public delegate int _ReqDataFile();
        public _ReqDataFile? ReqDataFile = null;

        //BPOSLib_DataFile_
        public delegate int _DataFile([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _DataFile? DataFile = null;

        //BPOSLib_PanHash_
        public delegate int _PanHash([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _PanHash? PanHash = null;

        //BPOSLib_SlipPrinted_
        public delegate int _SlipPrinted();
        public _SlipPrinted? SlipPrinted = null;

        //BPOSLib_TerminalInfo_
        public delegate int _TerminalInfo([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        /// <summary>
        /// Last delegate field. The binder reaches it like any other public delegate field, since
        /// GetMembers imposes no fixed order that the code depends on.
        /// </summary>
        public _TerminalInfo? TerminalInfo = null;
        #endregion

        /// <summary>
        /// Returns true only when the whole reflection pass finished without an exception. A
        /// missing export that merely yields a zero pointer still counts as success.
        /// </summary>
        private bool LinkDelegateWithNativeMethods()
        {
            bool isSuccess = false;
            try
            {
                // GetMembers with no flags returns only public members. The private handle and the
                // static loader are never considered. The nested delegate types come back as
                // NestedType members and fail the field test.
                MemberInfo[] members = typeof(CBPOSLib_Delegate).GetMembers();
                foreach (MemberInfo member in members)
                {
                    // Only fields are checked, and only those whose declared type derives directly
                    // from Delegate or MulticastDelegate. Fields such as the int initializeStatus
                    // are skipped.
                    if (member.MemberType == MemberTypes.Field && //member is a field&&
                        (((FieldInfo)member).FieldType.BaseType == typeof(Delegate) ||//field is a delegate or 
                        ((FieldInfo)member).FieldType.BaseType == typeof(MulticastDelegate)))// multi-cast delegate
                    {
                        string iD = member.Name;
                        Type delegateType = ((FieldInfo)member).FieldType;
                        // The export name is the prefix plus the exact field name, so the field
                        // Purchase is resolved as "BPOSLib_Purchase". The Linux loader throws here
                        // when dlsym reports an error, which ends the loop.
                        IntPtr nativeMethod = dllLoadUtils.GetProcAddress(dllHandle, "BPOSLib_" + iD);
                        // A zero pointer leaves the field null, and the loop goes on to the next
                        // member.
                        if (nativeMethod != IntPtr.Zero)
                        {
                            // Builds a callable wrapper that marshals arguments according to the
                            // field's delegate type, including its MarshalAs attributes.
                            Delegate allocatedDelegate = Marshal.GetDelegateForFunctionPointer(nativeMethod, delegateType);
                            if (allocatedDelegate != null)
                            {
                                ((FieldInfo)member).SetValue(this, allocatedDelegate);
                            }
                        }
                    }
                }
                // Reached only when no lookup threw. If a lookup throws, the fields bound before
                // it keep their delegates and the rest stay null.
                isSuccess = true;
            }
            catch (Exception e) { Console.WriteLine(e.Message); }
            // False tells the constructor to print its message and skip InitializeBPOS.
            return isSuccess;
        }
    }

}
