/*
 * Loads a native shared library through a Linux loader and exposes its exported functions as
 * public delegate fields, so callers run native terminal operations like ordinary methods.
 * Construction loads the library, binds each delegate field by reflection to an export named
 * "BPOSLib_" plus the field name, and then calls the native initialize routine and stores its
 * result. A static counter shared by all instances decides which finalizer runs the native
 * uninitialize call, while each instance frees its own library handle when finalized. Fields whose
 * export is absent stay null.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using POSServer.DllLoadUtils;

namespace POSServer.POSTerminals.Ingenico_linux
{
    // класс делегатов для библиотеки BPOSLib.dll
    public class CBPOSLib_Delegate
    {
        // загрузчик динамических библиотек
        private static IDllLoadUtils dllLoadUtils = new DllLoadUtilsLinux();
        // идентификатор библиотеки
        private IntPtr dllHandle = IntPtr.Zero;
        // число созданных экземпляров: библиотеку деинициализирует последний
        private static int instances = 0;

        #region Делегаты

        /// <summary>
        /// The delegate type names only describe signatures; binding looks up exports by the field
        /// names declared further down, so these type names do not affect lookup. Parameter types
        /// and widths must match the native exports exactly, because the marshaler converts by
        /// these declarations and does not check them against the library. None carries an
        /// UnmanagedFunctionPointer attribute, so the platform default calling convention applies.
        /// </summary>
        public delegate int _InitializeBPOS();

        public delegate int _UninitializeBPOS();

        /// <summary>
        /// Plain string parameters marked LPStr are copied one way into a temporary ANSI buffer for
        /// the call; the native side cannot return text through them.
        /// </summary>
        public delegate int _CommOpen
            ([MarshalAs(UnmanagedType.LPStr)]string sPort, uint nBaudRate);

        public delegate int _CommOpenTCP
            ([MarshalAs(UnmanagedType.LPStr)]string sIP, [MarshalAs(UnmanagedType.LPStr)]string sPort);

        public delegate int _CommOpenAuto(uint nBaudRate);

        public delegate int _CommClose();

        public delegate int _UseMac(byte type, [MarshalAs(UnmanagedType.LPStr)]string sKey);

        public delegate int _Confirm();

        public delegate int _Cancel();

        /// <summary>
        /// Purchase and Refund pass amounts as 64-bit ulong, while PurchaseService, Completion,
        /// Deposit, CashAdvance and CorrectTransaction use 32-bit uint, so each must keep the width
        /// its export expects or the arguments are read wrongly.
        /// </summary>
        public delegate int _Purchase(ulong ulAmount, ulong ulAddAmount, byte bMerchIdx);

        public delegate int _Refund(ulong ulAmount, ulong ulAddAmount, byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)]string bsRRN);

        public delegate int _Void(uint ulInvoiceNum, byte bMerchIdx);

        public delegate int _Settlement(byte bMerchIdx);

        public delegate int _PrintBatchTotals(byte bMerchIdx);

        public delegate int _PurchaseService(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)]string bsServiceParams);

        public delegate int _SetErrorLang(byte bErrorLanguage);

        public delegate int _IdentifyCard(byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)]string bsCurrCode, byte bAccNumber);

        public delegate byte _LastResult();

        public delegate byte _LastErrorCode();

        public delegate int _ResponseCode();

        /// <summary>
        /// StringBuilder parameters marked LPStr are passed as writable ANSI buffers that the
        /// native function fills and that are copied back on return, so the caller must create the
        /// StringBuilder with enough capacity for the expected value.
        /// </summary>
        public delegate int _DateTime([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _RRN([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate byte _TxnType();

        public delegate int _TerminalID([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _MerchantID([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _AuthCode([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        /// <summary>
        /// Unlike the neighbouring getters, this one and LastStatMsgDescription carry no MarshalAs
        /// attribute, so their StringBuilder uses the default string marshaling for delegates.
        /// </summary>
        public delegate int _LastErrorDescription(StringBuilder sVal);

        public delegate int _LastStatMsgCode();

        public delegate int _LastStatMsgDescription(StringBuilder sVal);

        public delegate int _PAN([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _ExpDate([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _CardHolder([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _IssueName([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _InvoiceNum();

        public delegate int _TotalsDebitAmt();

        public delegate int _TotalsDebitNum();

        public delegate int _TotalsCreditAmt();

        public delegate int _TotalsCreditNum();

        public delegate int _TotalsCancelledAmt();

        public delegate int _TotalsCancelledNum();

        public delegate byte _SignVerif();

        public delegate int _Receipt([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _emvAID([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _EntryMode();

        public delegate int _TxnNum();

        public delegate int _Amount();

        public delegate int _AddAmount();

        public delegate int _TermStatus();

        public delegate int _Key();

        public delegate int _Track3([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _TrnStatus();

        public delegate int _Currency([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _TrnBatchNum();

        public delegate int _RNK([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _CurrencyCode([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _AddData([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _DiscountName([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _DiscountAttribute();

        public delegate int _ECRDataTM([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _LibraryVersion([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _ScenarioData([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _GetTxnNum();

        public delegate int _GetTxnDataByOrder(uint ulOrderNum);

        public delegate int _GetTxnDataByInv(uint ulInvoiceNum, byte bMerchIdx);

        public delegate int _GetBatchTotals(byte bMerchIdx);

        public delegate int _CheckConnection(byte bMerchIdx);

        public delegate int _ReqCurrReceipt();

        public delegate int _PrintLastSettleCopy(byte bMerchIdx);

        public delegate int _PrintBatchJournal(byte bMerchIdx);

        public delegate int _ReqReceiptByInv(uint ulInvoiceNum, byte bMerchIdx);

        /// <summary>
        /// A bool parameter without MarshalAs is marshaled as a 4-byte integer, nonzero for true,
        /// so the native side must take a 32-bit flag.
        /// </summary>
        public delegate int _SetControlMode(bool isCtrlMode);

        public delegate int _ReadKey(byte bTimeOut);

        public delegate int _DisplayText(byte bBeep);

        public delegate int _SetLine(byte bRow, byte bCol, [MarshalAs(UnmanagedType.LPStr)]StringBuilder bsText, byte bInvert);

        public delegate int _ExchangeStatuses(byte bECRStatus);

        public delegate int _Completion(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)]StringBuilder bsRRN, uint ulInvoiceNum);

        public delegate int _ReadCard();

        public delegate int _Balance(byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)]StringBuilder bsCurrCode, byte bAccNumber);

        public delegate int _Deposit(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)]StringBuilder bsCurrCode, byte bAccNumber);

        public delegate int _POSGetInfo();

        public delegate int _POSExTransaction();

        public delegate int _SelectApp([MarshalAs(UnmanagedType.LPStr)]StringBuilder bsAppName, uint ulAppIdx);

        public delegate int _CloseApp();

        public delegate int _StartScenario(uint ulScenarioID, [MarshalAs(UnmanagedType.LPStr)]StringBuilder bsScenarioData);

        public delegate int _SetExtraPrintData([MarshalAs(UnmanagedType.LPStr)]StringBuilder bsExtraPrintData);

        public delegate int _SetExtraXmlData([MarshalAs(UnmanagedType.LPStr)]StringBuilder bsExtraXmlData);

        public delegate int _useLogging(byte bLoggingLevel, [MarshalAs(UnmanagedType.LPStr)]string bsFilePath);

        public delegate int _SendFile([MarshalAs(UnmanagedType.LPStr)]StringBuilder bsFullPath, byte bECRDataType, byte bECRCommand);

        public delegate int _SetScreen(uint ulScreenNumber);

        public delegate int _CorrectTransaction(uint ulAmount, uint ulAddAmount);

        public delegate int _CashAdvance(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)]StringBuilder sCurrCode, byte bAccNumber);

        public delegate int _ReadBankCard();

        public delegate int _FlagAcquirer();

        public delegate int _CryptedData([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _ExtraCardData([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _Ping();

        public delegate int _CheckTerminal();

        public delegate int _ReqDataFile();

        public delegate int _DataFile([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _PanHash([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);

        public delegate int _SlipPrinted();

        public delegate int _TerminalInfo([MarshalAs(UnmanagedType.LPStr)]StringBuilder sVal);
        #endregion

        #region Декларация делегатов
        /// <summary>
        /// Each field name is the suffix of an exported symbol: the binder looks up "BPOSLib_"
        /// followed by the name, so Purchase resolves to BPOSLib_Purchase and useLogging to
        /// BPOSLib_useLogging. Renaming a field or changing its case therefore breaks binding
        /// without any error and leaves the field null. The fields must stay public because the
        /// binder enumerates only public members.
        /// </summary>
        public _InitializeBPOS InitializeBPOS;
        public _UninitializeBPOS UninitializeBPOS;
        public _CommOpen CommOpen;
        public _CommOpenTCP CommOpenTCP;
        public _CommOpenAuto CommOpenAuto;
        public _CommClose CommClose;
        public _UseMac UseMac;
        public _Confirm Confirm;
        public _Cancel Cancel;
        public _Purchase Purchase;
        public _Refund Refund;
        public _Void Void;
        public _Settlement Settlement;
        public _PrintBatchTotals PrintBatchTotals;
        public _PurchaseService PurchaseService;
        public _SetErrorLang SetErrorLang;
        public _IdentifyCard IdentifyCard;
        public _LastResult LastResult;
        public _LastErrorCode LastErrorCode;
        public _ResponseCode ResponseCode;
        public _DateTime DateTime;
        public _RRN RRN;
        public _TxnType TxnType;
        public _TerminalID TerminalID;
        public _MerchantID MerchantID;
        public _AuthCode AuthCode;
        public _LastErrorDescription LastErrorDescription;
        public _LastStatMsgCode LastStatMsgCode;
        public _LastStatMsgDescription LastStatMsgDescription;
        public _PAN PAN;
        public _ExpDate ExpDate;
        public _CardHolder CardHolder;
        public _IssueName IssueName;
        public _InvoiceNum InvoiceNum;
        public _TotalsDebitAmt TotalsDebitAmt;
        public _TotalsDebitNum TotalsDebitNum;
        public _TotalsCreditAmt TotalsCreditAmt;
        public _TotalsCreditNum TotalsCreditNum;
        public _TotalsCancelledAmt TotalsCancelledAmt;
        public _TotalsCancelledNum TotalsCancelledNum;
        public _SignVerif SignVerif;
        public _Receipt Receipt;
        public _emvAID emvAID;
        public _EntryMode EntryMode;
        public _TxnNum TxnNum;
        public _Amount Amount;
        public _AddAmount AddAmount;
        public _TermStatus TermStatus;
        public _Key Key;
        public _Track3 Track3;
        public _TrnStatus TrnStatus;
        public _Currency Currency;
        public _TrnBatchNum TrnBatchNum;
        public _RNK RNK;
        public _CurrencyCode CurrencyCode;
        public _AddData AddData;
        public _DiscountName DiscountName;
        public _DiscountAttribute DiscountAttribute;
        public _ECRDataTM ECRDataTM;
        public _LibraryVersion LibraryVersion;
        public _ScenarioData ScenarioData;
        public _GetTxnNum GetTxnNum;
        public _GetTxnDataByOrder GetTxnDataByOrder;
        public _GetTxnDataByInv GetTxnDataByInv;
        public _GetBatchTotals GetBatchTotals;
        public _CheckConnection CheckConnection;
        public _ReqCurrReceipt ReqCurrReceipt;
        public _PrintLastSettleCopy PrintLastSettleCopy;
        public _PrintBatchJournal PrintBatchJournal;
        public _ReqReceiptByInv ReqReceiptByInv;
        public _SetControlMode SetControlMode;
        public _ReadKey ReadKey;
        public _DisplayText DisplayText;
        public _SetLine SetLine;
        public _ExchangeStatuses ExchangeStatuses;
        public _Completion Completion;
        public _ReadCard ReadCard;
        public _Balance Balance;
        public _Deposit Deposit;
        public _POSGetInfo POSGetInfo;
        public _POSExTransaction POSExTransaction;
        public _SelectApp SelectApp;
        public _CloseApp CloseApp;
        public _StartScenario StartScenario;
        public _SetExtraPrintData SetExtraPrintData;
        public _SetExtraXmlData SetExtraXmlData;
        public _useLogging useLogging;
        public _SendFile SendFile;
        public _SetScreen SetScreen;
        public _CorrectTransaction CorrectTransaction;
        public _CashAdvance CashAdvance;
        public _ReadBankCard ReadBankCard;
        public _FlagAcquirer FlagAcquirer;
        public _CryptedData CryptedData;
        public _ExtraCardData ExtraCardData;
        public _Ping Ping;
        public _CheckTerminal CheckTerminal;
        public _ReqDataFile ReqDataFile;
        public _DataFile DataFile;
        public _PanHash PanHash;
        public _SlipPrinted SlipPrinted;
        public _TerminalInfo TerminalInfo;

        #endregion

        /// <summary>
        /// Holds the return value of InitializeBPOS; it stays 0 when the library cannot be loaded
        /// or linking fails, so a 0 here does not by itself show that initialization ran.
        /// </summary>
        public int initializeStatus = 0;
        /// <summary>
        /// Конструктор класса CBPOSLib_Delegate
        /// </summary>
        /// <param name="libraryName">имя подключаемой библиотеки</param>
        public CBPOSLib_Delegate(string libraryName)
        {
            // The counter is raised before the load attempt, so it counts every constructed
            // object, including those whose library failed to load; each finalizer lowers it once,
            // which keeps the count balanced.
            Interlocked.Increment(ref instances);
            // загрузка библиотеки
            dllHandle = dllLoadUtils.LoadLibrary(libraryName);
            // если библиотеку загрузить не удалось
            if (dllHandle == IntPtr.Zero) return;

            // сопоставление делегатов с функциями интерфейса библиотеки
            if (LinkDelegateWithNativeMethods())
            {
                // Инициализация POS-устройства
                initializeStatus = InitializeBPOS();
            }
            else
            {
                // Reached only when linking threw; the library stays loaded without
                // initialization, and its handle is still released by the finalizer.
                Console.WriteLine("Exception load delegates");
            }
        }

        /// <summary>
        /// Деструктор класса
        /// </summary>
        ~CBPOSLib_Delegate()
        {
            // Only the finalizer that brings the shared count to zero calls the native
            // uninitialize, and only if that export was bound. It runs before this instance's
            // handle is freed, because the call executes code inside the loaded library.
            // Finalizers run on the garbage collector's thread at an unspecified time, which is
            // why the decrement is interlocked.
            if (Interlocked.Decrement(ref instances) == 0 && UninitializeBPOS != null)
                UninitializeBPOS();

            // Освобождение и обнуление указателя на библиотеку
            if (dllHandle != IntPtr.Zero) dllLoadUtils.FreeLibrary(dllHandle);
            dllHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Сопоставление делегатов с функциями интерфейса библиотеки
        /// </summary>
        private bool LinkDelegateWithNativeMethods()
        {
            // Stays false only if an exception escapes the loop; fields bound before the exception
            // keep their delegates.
            bool flag = false;

            try
            {
                // Получение всех членов класса CBPOSLib_Delegate
                MemberInfo[] arrDelegate = typeof(CBPOSLib_Delegate).GetMembers();
                // GetMembers without binding flags returns only public members, including methods
                // and those inherited from object. The filter below keeps just the public
                // delegate-typed fields, so the private loader and handle fields and the int
                // initializeStatus are skipped.
                foreach (MemberInfo member in arrDelegate)
                {
                    // если данный член является полем, и его тип - делегат
                    if (member.MemberType == MemberTypes.Field &&
                        (((FieldInfo)member).FieldType.BaseType == typeof(Delegate) ||
                        ((FieldInfo)member).FieldType.BaseType == typeof(MulticastDelegate)))
                    {
                        // получаем имя поля (имя делегата)
                        string delegateName = member.Name;
                        // получаем тип делегата (тип поля)
                        Type t = ((FieldInfo)member).FieldType;
                        // получаем указатель на функцию LibBPOS
                        IntPtr procAddress = dllLoadUtils.GetProcAddress(dllHandle, "BPOSLib_" + delegateName);
                        // A missing export leaves the field at null rather than failing the whole
                        // binding, so callers must check a delegate for null before invoking it.
                        if (procAddress == IntPtr.Zero)
                        {
                            continue;
                        }

                        // получаем указатель на делегат
                        Delegate @delegate = Marshal.GetDelegateForFunctionPointer(procAddress, t);

                        // "вешаем" делегат на соответствующий указатель
                        if (@delegate != null)
                        {
                            ((FieldInfo)member).SetValue(this, @delegate);
                        }
                    }
                }

                // Success is reported even when some exports were missing, and the constructor
                // takes true as leave to call InitializeBPOS.
                flag = true; // прикол фирменной библиотеки - она имеет не все функции, что указаны в хэдере
            }
            catch (Exception e)
            {
                // Any reflection or marshaling exception is written to the console and turned into
                // a false result, which makes the constructor skip InitializeBPOS and leaves
                // initializeStatus at 0.
                Console.WriteLine(e.Message);
            }

            return flag;
        }

    }


}
