/*
 * Exposes a card-payment terminal library, reached through CBPOSLib_Delegate, as an object API.
 * The constructor loads the library by name and records an initialization status. The connection,
 * transaction and service methods forward their arguments and return the library's integer code
 * unchanged. Results of the last operation are read through properties that call into the library
 * again on every read, with text results copied out of a freshly allocated StringBuilder. Each
 * get_ method copies one of those properties into an out parameter and returns true.
 */
using System;
using System.Text;

namespace POSServer.POSTerminals.Ingenico_linux
{
    /// <summary>
    /// Holds a single library object and keeps no operation data of its own; every member other
    /// than the constructor and finalizer forwards to CBPOSLib.
    /// </summary>
    public class CBPOSClient
    {
        /// <summary>
        /// Stays null when the constructor catches an exception and is set to null again by the
        /// finalizer; any member called in either state throws NullReferenceException.
        /// </summary>
        private CBPOSLib_Delegate CBPOSLib;

        /// <summary>
        /// Set by the constructor to the value CBPOSLib_Delegate reports, or to -1 when creating it
        /// threw; checking it before any other call is the only way to learn that loading failed.
        /// </summary>
        public int initializeStatus = 0;

        /// <summary>
        /// Capacity in characters of the buffer each text property allocates on every read:
        /// 1,024,000 chars, about 2,048,000 bytes, far above lengths the field comments give, such
        /// as 20 for AuthCode or 1900 for Receipt.
        /// </summary>
        private int nBuffSize = 1024000;

        /// <summary>
        /// Any exception while loading the library is caught here: its message goes to the console,
        /// initializeStatus becomes -1, and the object is still created.
        /// </summary>
        public CBPOSClient(String libraryName)
        {
            try
            {
                CBPOSLib = new CBPOSLib_Delegate(libraryName);
                initializeStatus = CBPOSLib.initializeStatus;
            }
            catch (Exception e)
            {
                initializeStatus = -1;
                Console.WriteLine(e.Message ?? "");
            }
        }


        /// <summary>
        /// Only drops the reference and calls nothing in the library, so closing an open connection
        /// is left to CommClose.
        /// </summary>
        ~CBPOSClient()
        {
            CBPOSLib = null;
        }

        //сетевые функции
        public int CommOpen(String sPort, UInt32 nBaudRate)
        {
            // The port is named by a string and the speed by nBaudRate; the code comes straight
            // from the library.
            return CBPOSLib.CommOpen(sPort, nBaudRate);
        }
        public int CommOpenTCP(String sIP, String sPort)
        {
            // Both the address and the port are passed as strings.
            return CBPOSLib.CommOpenTCP(sIP, sPort);
        }
        public int CommOpenAuto(UInt32 nBaudRate)
        {
            // Only the baud rate is given; no port is named here.
            return CBPOSLib.CommOpenAuto(nBaudRate);
        }


        public int CommClose()
        {
            // Returns the library's code as is; this class keeps no record of whether a connection
            // is open.
            return CBPOSLib.CommClose();
        }

        public Int32 UseMac(byte type, string sKey)
        {
            // The type byte and key string are passed through without checks.
            return CBPOSLib.UseMac(type, sKey);
        }
        //сервисные функции

        public int Confirm()
        {
            // Like every forwarding method here, this changes no state in the wrapper; the outcome
            // has to be read back through LastResult, LastErrorCode and the other properties.
            return CBPOSLib.Confirm();
        }
        public int Cancel()
        {
            return CBPOSLib.Cancel();
        }
        //транзакции
        public Int32 Purchase(UInt64 ulAmount, UInt64 ulAddAmount, byte bMerchIdx)
        {
            // Takes 64-bit amounts, while the Amount and AddAmount properties read back 32-bit
            // values; bMerchIdx is passed through unchanged.
            return CBPOSLib.Purchase(ulAmount, ulAddAmount, bMerchIdx);
        }
        public Int32 Refund(UInt64 ulAmount, UInt64 ulAddAmount, byte bMerchIdx, String bsRRN)
        {
            // bsRRN goes to the library as a .NET string, unlike Completion, which takes a
            // StringBuilder.
            return CBPOSLib.Refund(ulAmount, ulAddAmount, bMerchIdx, bsRRN);
        }

        /// <summary>
        /// The operation is named by invoice number and bMerchIdx; no amount is passed.
        /// </summary>
        public int Void(UInt32 ulInvoiceNum, byte bMerchIdx)
        {
            return CBPOSLib.Void(ulInvoiceNum, bMerchIdx);
        }

        public int Settlement(byte bMerchIdx)
        {
            return CBPOSLib.Settlement(bMerchIdx);
        }
        public int PrintBatchTotals(byte bMerchIdx)
        {
            return CBPOSLib.PrintBatchTotals(bMerchIdx);
        }
        /// <summary>
        /// Here the amount is 32-bit and bMerchIdx comes first, unlike Purchase; service parameters
        /// travel as one string.
        /// </summary>
        public int PurchaseService(byte bMerchIdx, UInt32 ulAmount, String bsServiceParams)
        {
            return CBPOSLib.PurchaseService(bMerchIdx, ulAmount, bsServiceParams);
        }
        public int SetErrorLang(byte bErrorLanguage)
        {
            return CBPOSLib.SetErrorLang(bErrorLanguage);
        }
        public int IdentifyCard(byte bMerchIdx, String bsCurrCode, byte bAccNumber)
        {
            // The currency code is a plain string here, while Balance, Deposit and CashAdvance
            // take a StringBuilder for it.
            return CBPOSLib.IdentifyCard(bMerchIdx, bsCurrCode, bAccNumber);
        }
        //признак успешного выполнения последней операции; WORD
        public bool get_LastResult(out byte lastResult)
        {
            // The fixed true return carries no status; the result is in the out value. All get_
            // methods below follow this pattern.
            lastResult = LastResult;
            return true;
        }

        /// <summary>
        /// Each read calls the library, so the value reflects its state at that moment, not a copy
        /// taken when the operation ended.
        /// </summary>
        public byte LastResult { get => CBPOSLib.LastResult(); }

        //код ошибки последней операции ; byte

        public bool get_LastErrorCode(out byte lastErrorCode)
        {
            lastErrorCode = LastErrorCode;
            return true;
        }

        /// <summary>
        /// Read live like LastResult; reading it after a later operation shows that operation's
        /// error, not an earlier one.
        /// </summary>
        public byte LastErrorCode { get => CBPOSLib.LastErrorCode(); }

        //код ответа эквайера; byte
        public bool get_ResponseCode(out Int32 nVal)
        {
            nVal = ResponseCode;
            return true;
        }

        public Int32 ResponseCode { get => CBPOSLib.ResponseCode(); }

        //дата/время ответа эквайера; DATE
        public bool get_DateTime(out String sVal)
        {
            sVal = DateTime;
            return true;
        }

        /// <summary>
        /// A new buffer of nBuffSize characters is handed to the library and its text returned; the
        /// result is a string, not a parsed date.
        /// </summary>
        public String DateTime
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.DateTime(result);
                return result.ToString();
            }
        }

        //номер ссылки эквайера; WORD

        public bool get_RRN(out String sVal)
        {
            sVal = RRN;
            return true;
        }

        public String RRN
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                // Every text property works this way, so reading several of them in a loop
                // allocates a fresh large buffer on each read.
                CBPOSLib.RRN(result);
                return result.ToString();
            }
        }
        //тип операции; WORD
        public bool get_TxnType(out byte nVal)
        {
            nVal = TxnType;
            return true;
        }

        public byte TxnType { get => CBPOSLib.TxnType(); }


        //номер терминала; WORD

        public bool get_TerminalID(out String sVal)
        {
            sVal = TerminalID;
            return true;
        }

        public String TerminalID
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.TerminalID(result);
                return result.ToString();
            }
        }
        //код торговца; WORD

        public bool get_MerchantID(out String sVal)
        {
            sVal = MerchantID;
            return true;
        }

        public String MerchantID
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.MerchantID(result);
                return result.ToString();
            }
        }
        // код авторизации эквайера;  строка 20 символов

        public bool get_AuthCode(out String sVal)
        {
            sVal = AuthCode;
            return true;
        }

        public String AuthCode
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.AuthCode(result);
                return result.ToString();
            }
        }
        //описание ошибки
        public bool get_LastErrorDescription(out String sVal)
        {
            sVal = LastErrorDescription;
            return true;
        }

        public String LastErrorDescription
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.LastErrorDescription(result);
                return result.ToString();
            }
        }
        //код сообщения состояния; WORD
        public bool get_LastStatMsgCode(out Int32 nVal)
        {
            nVal = LastStatMsgCode;
            return true;
        }

        public Int32 LastStatMsgCode { get => CBPOSLib.LastStatMsgCode(); }

        //сообщение состояния; строка 200 символов

        public bool get_LastStatMsgDescription(out String sVal)
        {
            sVal = LastStatMsgDescription;
            return true;
        }

        public String LastStatMsgDescription
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.LastStatMsgDescription(result);
                return result.ToString();
            }
        }
        //карточный номер;  строка 20 символов

        public bool get_PAN(out String sVal)
        {
            sVal = PAN;
            return true;
        }

        /// <summary>
        /// The text is returned exactly as the buffer holds it; nothing here trims, formats or
        /// checks its length.
        /// </summary>
        public String PAN
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.PAN(result);
                return result.ToString();
            }
        }

        //срок действия карты;  строка 7 символов DATE

        public bool get_ExpDate(out String sVal)
        {
            sVal = ExpDate;
            return true;
        }

        public String ExpDate
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.ExpDate(result);
                return result.ToString();
            }
        }
        //владелец карты; строка 27 х/б символов

        public bool get_CardHolder(out String sVal)
        {
            sVal = CardHolder;
            return true;
        }

        public String CardHolder
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.CardHolder(result);
                return result.ToString();
            }
        }
        //название эквайера; cтрока 21 символ
        public bool get_IssuerName(out String sVal)
        {
            sVal = IssuerName;
            return true;
        }

        public String IssuerName
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.IssueName(result);
                return result.ToString();
            }
        }
        //номер инвойса; DWORD

        public bool get_InvoiceNum(out UInt32 nVal)
        {
            nVal = InvoiceNum;
            return true;
        }

        /// <summary>
        /// The cast is unchecked by default, so a value outside the UInt32 range wraps instead of
        /// failing, e.g. -1 becomes 4294967295.
        /// </summary>
        public UInt32 InvoiceNum { get => (UInt32)CBPOSLib.InvoiceNum(); }

        //счетчик дебетовых операций в данном Batch'е; DWORD

        public bool get_TotalsDebitAmt(out UInt32 nVal)
        {
            nVal = TotalsDebitAmt;
            return true;
        }

        /// <summary>
        /// Same unchecked cast to UInt32 as InvoiceNum; the same cast applies to the other totals
        /// below.
        /// </summary>
        public UInt32 TotalsDebitAmt { get => (UInt32)CBPOSLib.TotalsDebitAmt(); }

        //общая сумма дебетовых операций; DWORD

        public bool get_TotalsDebitNum(out UInt32 nVal)
        {
            nVal = TotalsDebitNum;
            return true;
        }

        public UInt32 TotalsDebitNum { get => (UInt32)CBPOSLib.TotalsDebitNum(); }
        //счетчик кредитовых операций; DWORD

        public bool get_TotalsCreditAmt(out UInt32 nVal)
        {
            nVal = TotalsCreditAmt;
            return true;
        }

        public UInt32 TotalsCreditAmt { get => (UInt32)CBPOSLib.TotalsCreditAmt(); }
        //общая сумма кредитовых операций; DWORD
        public bool get_TotalsCreditNum(out UInt32 nVal)
        {
            nVal = TotalsCreditNum;
            return true;
        }

        public UInt32 TotalsCreditNum { get => (UInt32)CBPOSLib.TotalsCreditNum(); }
        //счетчик отложенных операций; DWORD

        public bool get_TotalsCancelledAmt(out UInt32 nVal)
        {
            nVal = TotalsCancelledAmt;
            return true;
        }

        public UInt32 TotalsCancelledAmt { get => (UInt32)CBPOSLib.TotalsCancelledAmt(); }

        //общая сумма отложенных операций; DWORD
        public bool get_TotalsCancelledNum(out UInt32 nVal)
        {
            nVal = TotalsCancelledNum;
            return true;
        }

        public UInt32 TotalsCancelledNum { get => (UInt32)CBPOSLib.TotalsCancelledNum(); }
        //флаг проверки подписи владельца карты, byte:
        public bool get_SignVerif(out byte nVal)
        {
            nVal = SignVerif;
            return true;
        }

        /// <summary>
        /// Returned as the library's byte without conversion.
        /// </summary>
        public byte SignVerif { get => CBPOSLib.SignVerif(); }
        //квитанция на терминале в текстовом виде; строка, возможно: 1900 символов           
        public bool get_Receipt(out String sVal)
        {
            sVal = Receipt;
            return true;
        }

        public String Receipt
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.Receipt(result);
                // Even a receipt of the 1900 characters given in the field comment fits well
                // within the buffer's 1,024,000 characters.
                return result.ToString();
            }
        }
        public bool get_emvAID(out String sVal)
        {
            sVal = emvAID;
            return true;
        }

        public String emvAID
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.emvAID(result);
                return result.ToString();
            }
        }
        //тип ввода данных; byte: 
        public bool get_EntryMode(out byte nVal)
        {
            nVal = EntryMode;
            return true;
        }

        /// <summary>
        /// The cast to byte keeps only the low 8 bits when unchecked, so a wider value of 300 would
        /// read as 44.
        /// </summary>
        public byte EntryMode { get => (byte)CBPOSLib.EntryMode(); }
        //номер операции (инвойса) на терминале;  DWORD

        public bool get_TxnNum(out UInt32 nVal)
        {
            nVal = TxnNum;
            return true;
        }

        /// <summary>
        /// The library value is cast to UInt32, unlike GetTxnNum, which returns the library's Int32
        /// unchanged.
        /// </summary>
        public UInt32 TxnNum { get => (UInt32)CBPOSLib.TxnNum(); }
        //сумма операции; DWORD

        public bool get_Amount(out UInt32 nVal)
        {
            nVal = Amount;
            return true;
        }

        /// <summary>
        /// Read back as 32-bit, whereas Purchase and Refund accept 64-bit amounts.
        /// </summary>
        public UInt32 Amount { get => (UInt32)CBPOSLib.Amount(); }
        //дополнительная сумма (например чаевые); DWORD
        public bool get_AddAmount(out UInt32 nVal)
        {
            nVal = AddAmount;
            return true;
        }

        public UInt32 AddAmount { get => (UInt32)CBPOSLib.AddAmount(); }
        //статус терминала; Integer
        public bool get_TermStatus(out Int32 nVal)
        {
            nVal = TermStatus;
            return true;
        }

        /// <summary>
        /// An Int32 passed through without conversion, like Key and TrnStatus.
        /// </summary>
        public Int32 TermStatus { get => CBPOSLib.TermStatus(); }
        //код приватной крипто-команды; Integer

        public bool get_Key(out Int32 nVal)
        {
            nVal = Key;
            return true;
        }

        public Int32 Key { get => CBPOSLib.Key(); }
        //третья дорожка; строка 107 символов
        public bool get_Track3(out String sVal)
        {
            sVal = Track3;
            return true;
        }

        public String Track3
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.Track3(result);
                return result.ToString();
            }
        }

        //статус операции; Integer
        public bool get_TrnStatus(out Int32 nVal)
        {
            nVal = TrnStatus;
            return true;
        }

        public Int32 TrnStatus { get => CBPOSLib.TrnStatus(); }
        //код валюты из третьей дорожки; Integer

        public bool get_Currency(out String sVal)
        {
            sVal = Currency;
            return true;
        }

        public String Currency
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                // Read as text through the shared buffer pattern, not as a number.
                CBPOSLib.Currency(result);
                return result.ToString();
            }
        }
        //номер Batch'а у эквайера;  Integer

        public bool get_TrnBatchNum(out Int32 nVal)
        {
            nVal = TrnBatchNum;
            return true;
        }

        /// <summary>
        /// An Int32 passed through as is.
        /// </summary>
        public Int32 TrnBatchNum { get => CBPOSLib.TrnBatchNum(); }
        //строка логов операций для POS-оборудования; строка 600 символов

        public bool get_RNK(out String sVal)
        {
            sVal = RNK;
            return true;
        }

        public String RNK
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.RNK(result);
                return result.ToString();
            }
        }
        //код валюты; строка 5 символов

        public bool get_CurrencyCode(out String sVal)
        {
            sVal = CurrencyCode;
            return true;
        }

        public String CurrencyCode
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.CurrencyCode(result);
                return result.ToString();
            }
        }
        //доп. данные исключительно для памяти хост-системы (serverside); строка 40 символов
        public bool get_AddData(out String sVal)
        {
            sVal = AddData;
            return true;
        }

        public String AddData
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.AddData(result);
                return result.ToString();
            }
        }
        //имя скидки, строка 8 символов

        public bool get_DiscountName(out String sVal)
        {
            sVal = DiscountName;
            return true;
        }

        public String DiscountName
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.DiscountName(result);
                return result.ToString();
            }
        }
        //атрибут скидки; Integer

        public bool get_DiscountAttribute(out Int32 nVal)
        {
            nVal = DiscountAttribute;
            return true;
        }

        public Int32 DiscountAttribute { get => CBPOSLib.DiscountAttribute(); }
        //данные статистики эквайера по операции, строка 1024 символов

        public bool get_ECRDataTM(out String sVal)
        {
            sVal = ECRDataTM;
            return true;
        }

        public String ECRDataTM
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.ECRDataTM(result);
                return result.ToString();
            }
        }
        //версия библиотеки; строка
        public bool get_LibraryVersion(out String sVal)
        {
            sVal = LibraryVersion;
            return true;
        }

        public String LibraryVersion
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.LibraryVersion(result);
                return result.ToString();
            }
        }
        //данные сценария; строка 1024 символов
        public bool get_ScenarioData(out String sVal)
        {
            sVal = ScenarioData;
            return true;
        }

        public String ScenarioData
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.ScenarioData(result);
                return result.ToString();
            }
        }
        public Int32 GetTxnNum()
        {
            // Returns the library's Int32 directly, without the cast TxnNum applies.
            return CBPOSLib.GetTxnNum();
        }

        public Int32 GetTxnDataByOrder(UInt32 ulOrderNum)
        {
            // Forwards the order number and returns the library's code unchanged; the data it
            // selects is read through the properties.
            return CBPOSLib.GetTxnDataByOrder(ulOrderNum);
        }

        public Int32 GetTxnDataByInv(UInt32 ulInvoiceNum, byte bMerchIdx)
        {
            // Selects by invoice number together with bMerchIdx, in the same order as Void.
            return CBPOSLib.GetTxnDataByInv(ulInvoiceNum, bMerchIdx);
        }

        public Int32 GetBatchTotals(byte bMerchIdx)
        {
            return CBPOSLib.GetBatchTotals(bMerchIdx);
        }

        public Int32 CheckConnection(byte bMerchIdx)
        {
            return CBPOSLib.CheckConnection(bMerchIdx);
        }
        public Int32 ReqCurrReceipt()
        {
            return CBPOSLib.ReqCurrReceipt();
        }
        public Int32 PrintLastSettleCopy(byte bMerchIdx)
        {
            return CBPOSLib.PrintLastSettleCopy(bMerchIdx);
        }
        public Int32 PrintBatchJournal(byte bMerchIdx)
        {
            return CBPOSLib.PrintBatchJournal(bMerchIdx);
        }
        public Int32 ReqReceiptByInv(UInt32 ulInvoiceNum, byte bMerchIdx)
        {
            return CBPOSLib.ReqReceiptByInv(ulInvoiceNum, bMerchIdx);
        }
        public Int32 SetControlMode(bool isCtrlMode)
        {
            // The bool is forwarded unchanged; the returned code is the library's.
            return CBPOSLib.SetControlMode(isCtrlMode);
        }
        public Int32 ReadKey(byte bTimeOut)
        {
            // bTimeOut is passed through without a range check.
            return CBPOSLib.ReadKey(bTimeOut);
        }

        public Int32 DisplayText(byte bBeep)
        {
            return CBPOSLib.DisplayText(bBeep);
        }

        public Int32 SetLine(byte bRow, byte bCol, StringBuilder bsText, byte bInvert)
        {
            // The caller's StringBuilder is passed as is, so the caller owns that buffer and its
            // capacity, unlike the text properties, which allocate their own.
            return CBPOSLib.SetLine(bRow, bCol, bsText, bInvert);
        }

        public Int32 ExchangeStatuses(byte bECRStatus)
        {
            return CBPOSLib.ExchangeStatuses(bECRStatus);
        }

        public Int32 Completion(byte bMerchIdx, UInt32 ulAmount, StringBuilder bsRRN, UInt32 ulInvoiceNum)
        {
            // The RRN travels as a StringBuilder here, whereas Refund takes a string.
            return CBPOSLib.Completion(bMerchIdx, ulAmount, bsRRN, ulInvoiceNum);
        }

        public Int32 ReadCard() => CBPOSLib.ReadCard();

        public Int32 Balance(byte bMerchIdx, StringBuilder bsCurrCode, byte bAccNumber)
        {
            // The caller supplies the currency code buffer; bAccNumber is passed through
            // unchanged.
            return CBPOSLib.Balance(bMerchIdx, bsCurrCode, bAccNumber);
        }
        public Int32 Deposit(byte bMerchIdx, uint ulAmount, StringBuilder bsCurrCode, byte bAccNumber)
        {
            return CBPOSLib.Deposit(bMerchIdx, ulAmount, bsCurrCode, bAccNumber);
        }
        public Int32 POSGetInfo() => CBPOSLib.POSGetInfo();

        public Int32 POSExTransaction() => CBPOSLib.POSExTransaction();

        public Int32 SelectApp(StringBuilder bsAppName, UInt32 ulAppIdx)
        {
            return CBPOSLib.SelectApp(bsAppName, ulAppIdx);
        }

        public Int32 CloseApp() => CBPOSLib.CloseApp();

        public Int32 StartScenario(UInt32 ulScenarioID, StringBuilder bsScenarioData)
        {
            // The scenario data goes in as the caller's StringBuilder; ScenarioData reads text
            // back through a buffer of its own.
            return CBPOSLib.StartScenario(ulScenarioID, bsScenarioData);
        }
        public Int32 SetExtraPrintData(StringBuilder bsExtraPrintData)
        {
            return CBPOSLib.SetExtraPrintData(bsExtraPrintData);
        }
        public Int32 SetExtraXmlData(StringBuilder bsExtraXmlData)
        {
            return CBPOSLib.SetExtraXmlData(bsExtraXmlData);
        }
        public Int32 useLogging(byte bLoggingLevel, String bsFilePath)
        {
            // The log file path is a plain string, passed with the level byte unchanged.
            return CBPOSLib.useLogging(bLoggingLevel, bsFilePath);
        }
        public Int32 SendFile(StringBuilder bsFullPath, byte bECRDataType, byte bECRCommand)
        {
            // The caller's StringBuilder holds the path; both byte codes are forwarded without
            // checks.
            return CBPOSLib.SendFile(bsFullPath, bECRDataType, bECRCommand);
        }
        public Int32 SetScreen(uint ulScreenNumber) => CBPOSLib.SetScreen(ulScreenNumber);

        public Int32 CorrectTransaction(uint ulAmount, uint ulAddAmount) => CBPOSLib.CorrectTransaction(ulAmount, ulAddAmount);


        /// <summary>
        /// Same argument order as Deposit: bMerchIdx, amount, currency code buffer, account number.
        /// </summary>
        public Int32 CashAdvance(Byte bMerchIdx, UInt32 ulAmount, StringBuilder sCurrCode, Byte bAccNumber) => CBPOSLib.CashAdvance(bMerchIdx, ulAmount, sCurrCode, bAccNumber);
        public Int32 ReadBankCard() => CBPOSLib.ReadBankCard();


        public bool get_FlagAcquirer(out Int32 nVal)
        {
            nVal = FlagAcquirer;
            return true;
        }

        /// <summary>
        /// Read live from the library like the other result properties.
        /// </summary>
        public Int32 FlagAcquirer { get => CBPOSLib.FlagAcquirer(); }

        public bool get_CryptedData(out String sVal)
        {
            sVal = CryptedData;
            return true;
        }

        /// <summary>
        /// Returned exactly as the library writes it into the buffer; nothing here decodes it.
        /// </summary>
        public String CryptedData
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.CryptedData(result);
                return result.ToString();
            }
        }

        public bool get_ExtraCardData(out String sVal)
        {
            sVal = ExtraCardData;
            return true;
        }

        public String ExtraCardData
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.ExtraCardData(result);
                return result.ToString();
            }
        }

        /// <summary>
        /// Returns the library's code unchanged, as do CheckTerminal and ReqDataFile below.
        /// </summary>
        public Int32 Ping() => CBPOSLib.Ping();


        public Int32 CheckTerminal() => CBPOSLib.CheckTerminal();


        public Int32 ReqDataFile() => CBPOSLib.ReqDataFile();


        public bool get_DataFile(out String sVal)
        {
            sVal = DataFile;
            return true;
        }

        public String DataFile
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                // Read through the same fresh-buffer pattern as the other text results.
                CBPOSLib.DataFile(result);
                return result.ToString();
            }
        }

        public bool get_PanHash(out String sVal)
        {
            sVal = PanHash;
            return true;
        }

        public String PanHash
        {
            get
            {
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.PanHash(result);
                return result.ToString();
            }
        }


        public bool get_SlipPrinted(out Int32 nVal)
        {
            nVal = SlipPrinted;
            return true;
        }

        /// <summary>
        /// An Int32 read live on each access.
        /// </summary>
        public Int32 SlipPrinted { get => CBPOSLib.SlipPrinted(); }



        public bool get_TerminalInfo(out String sVal)
        {
            sVal = TerminalInfo;
            return true;
        }

        public String TerminalInfo
        {
            get
            {
                // The last of the text properties; like the others it allocates nBuffSize
                // characters per read.
                StringBuilder result = new StringBuilder(nBuffSize);
                CBPOSLib.TerminalInfo(result);
                return result.ToString();
            }
        }

    }
}
