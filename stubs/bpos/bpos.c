/*
 * Stand-in for the Ingenico BPOS library (libcBPOSLib.so) and the terminal behind it.
 * It exports a BPOSLib_<name> function for every delegate of CBPOSLib_Delegate and simulates
 * one terminal in the process: every command completes at once and the getters return what
 * the last command set. Build: gcc -shared -fPIC -o libcBPOSLib.so bpos.c
 */
#include <stdio.h>
#include <string.h>
#include <time.h>

typedef unsigned char uchar;
typedef unsigned long long ull;

#define MERCHANTS 2
#define MAX_TXN 1000

typedef struct {
    char rrn[16], auth[8], date[24], pan[24];
    unsigned int invoice, amount, add_amount;
    uchar type, merchant, reversed;
} txn_t;

typedef struct { int debit_num, debit_amt, credit_num, credit_amt, cancelled_num, cancelled_amt; } totals_t;

static const char *merchant_ids[MERCHANTS + 1] = { "", "S1000001", "S1000002" };

static int opened = 0, pending = -1;
static uchar last_result = 0, last_error = 0, txn_type = 0;
static int response_code = 0;
static char error_text[256] = "";
static txn_t batch[MAX_TXN];
static int batch_len = 0;
static unsigned int next_number = 1;
static txn_t current;
static char merchant_id[16] = "", terminal_info[64] = "";
static totals_t totals, last_settlement;

static int put(char *buffer, const char *value) { if (buffer) strcpy(buffer, value); return 0; }

static void clear(void)
{
    memset(&current, 0, sizeof current);
    memset(&totals, 0, sizeof totals);
    merchant_id[0] = terminal_info[0] = 0;
    txn_type = 0;
}

static int ok(void) { last_result = 0; last_error = 0; response_code = 0; error_text[0] = 0; return 0; }

static int fail(int code, const char *text)
{
    last_result = 1; last_error = 4; response_code = code;
    snprintf(error_text, sizeof error_text, "%s", text);
    return 1;
}

/* A command that talks to the terminal: refused while no port is open; it commits a transaction left unconfirmed. */
static int start(void)
{
    if (opened) { clear(); pending = -1; return 1; }
    last_result = 1; last_error = 1; response_code = 0;
    strcpy(error_text, "Port is not open");
    return 0;
}

static void set_merchant(uchar index) { strcpy(merchant_id, merchant_ids[index >= 1 && index <= MERCHANTS ? index : 1]); }

static int add_txn(uchar type, ull amount, ull add_amount, uchar merchant)
{
    time_t now = time(NULL);
    txn_t *t;
    if (batch_len == MAX_TXN) return fail(1003, "Transaction log is full");
    t = &batch[batch_len];
    memset(t, 0, sizeof *t);
    t->invoice = next_number++;
    t->amount = (unsigned int)amount;
    t->add_amount = (unsigned int)add_amount;
    t->type = type;
    t->merchant = merchant;
    snprintf(t->rrn, sizeof t->rrn, "%012u", 400000000u + t->invoice);
    snprintf(t->auth, sizeof t->auth, "%06u", (t->invoice * 7919u) % 1000000u);
    strftime(t->date, sizeof t->date, "%d.%m.%Y %H:%M:%S", localtime(&now));
    snprintf(t->pan, sizeof t->pan, "4731********%04u", t->invoice % 10000u);
    current = *t;
    txn_type = type;
    set_merchant(merchant);
    pending = batch_len++;
    return ok();
}

static void sum(uchar merchant, const txn_t *list, int count, totals_t *out)
{
    int i;
    memset(out, 0, sizeof *out);
    for (i = 0; i < count; i++) {
        const txn_t *t = &list[i];
        if (merchant && t->merchant != merchant) continue;
        if (t->reversed || t->type == 3) { out->cancelled_num++; out->cancelled_amt += t->amount; }
        else if (t->type == 1) { out->debit_num++; out->debit_amt += t->amount; }
        else if (t->type == 2) { out->credit_num++; out->credit_amt += t->amount; }
    }
}

static int report(uchar merchant)
{
    if (!start()) return 1;
    sum(merchant, batch, batch_len, &totals);
    set_merchant(merchant);
    return ok();
}

static int find(const char *rrn, unsigned int invoice)
{
    int i;
    for (i = 0; i < batch_len; i++)
        if (batch[i].type == 1 && !batch[i].reversed && (rrn ? strcmp(batch[i].rrn, rrn) == 0 : batch[i].invoice == invoice))
            return i;
    return -1;
}

/* Library life and connection */
int BPOSLib_InitializeBPOS(void) { return 0; }
int BPOSLib_UninitializeBPOS(void) { return 0; }
int BPOSLib_CommOpen(const char *port, unsigned int baudrate) { opened = 1; return ok(); }
int BPOSLib_CommOpenTCP(const char *ip, const char *port) { opened = 1; return ok(); }
int BPOSLib_CommOpenAuto(unsigned int baudrate) { opened = 1; return ok(); }
int BPOSLib_CommClose(void) { opened = 0; return 0; }
int BPOSLib_SetErrorLang(uchar language) { return 0; }
int BPOSLib_useLogging(uchar level, const char *path) { return 0; }

/* Transactions */
int BPOSLib_Ping(void) { return start() ? ok() : 1; }

int BPOSLib_Purchase(ull amount, ull add_amount, uchar merchant)
{
    if (!start()) return 1;
    if (amount == 0) return fail(1002, "Declined: zero amount");
    return add_txn(1, amount, add_amount, merchant);
}

int BPOSLib_Refund(ull amount, ull add_amount, uchar merchant, const char *rrn)
{
    int i;
    if (!start()) return 1;
    i = find(rrn ? rrn : "", 0);
    if (i < 0) return fail(1000, "Transaction with this RRN not found");
    return add_txn(2, amount ? amount : batch[i].amount, add_amount, merchant);
}

int BPOSLib_Void(unsigned int invoice, uchar merchant)
{
    int i;
    if (!start()) return 1;
    i = find(NULL, invoice);
    if (i < 0) return fail(1000, "Transaction with this invoice not found");
    batch[i].reversed = 1;
    current = batch[i];
    txn_type = 3;
    set_merchant(batch[i].merchant);
    return ok();
}

int BPOSLib_Confirm(void) { if (!opened) { start(); return 1; } pending = -1; return ok(); }

int BPOSLib_Cancel(void)
{
    if (!opened) { start(); return 1; }
    if (pending >= 0) batch[pending].reversed = 1;
    pending = -1;
    return ok();
}

int BPOSLib_CheckConnection(uchar merchant)
{
    if (!start()) return 1;
    if (merchant < 1 || merchant > MERCHANTS) return fail(1004, "No connection with host");
    set_merchant(merchant);
    return ok();
}

int BPOSLib_POSGetInfo(void)
{
    if (!start()) return 1;
    strcpy(terminal_info, "Ingenico BPOS stand-in 1.0");
    return ok();
}

/* Batch */
int BPOSLib_GetBatchTotals(uchar merchant) { return report(merchant); }
int BPOSLib_PrintBatchTotals(uchar merchant) { return report(merchant); }
int BPOSLib_PrintBatchJournal(uchar merchant) { return report(merchant); }

int BPOSLib_Settlement(uchar merchant)
{
    if (report(merchant)) return 1;
    last_settlement = totals;
    batch_len = 0;
    pending = -1;
    return 0;
}

int BPOSLib_PrintLastSettleCopy(uchar merchant)
{
    if (!start()) return 1;
    totals = last_settlement;
    return ok();
}

/* Getters */
uchar BPOSLib_LastResult(void) { return last_result; }
uchar BPOSLib_LastErrorCode(void) { return last_error; }
int BPOSLib_ResponseCode(void) { return response_code; }
int BPOSLib_LastErrorDescription(char *s) { return put(s, error_text); }
int BPOSLib_LastStatMsgCode(void) { return 0; }
int BPOSLib_LastStatMsgDescription(char *s) { return put(s, ""); }
int BPOSLib_DateTime(char *s) { return put(s, current.date); }
int BPOSLib_RRN(char *s) { return put(s, current.rrn); }
uchar BPOSLib_TxnType(void) { return txn_type; }
int BPOSLib_TerminalID(char *s) { return put(s, "IB000001"); }
int BPOSLib_MerchantID(char *s) { return put(s, merchant_id); }
int BPOSLib_AuthCode(char *s) { return put(s, current.auth); }
int BPOSLib_PAN(char *s) { return put(s, current.pan); }
int BPOSLib_ExpDate(char *s) { return put(s, current.invoice ? "2812" : ""); }
int BPOSLib_CardHolder(char *s) { return put(s, current.invoice ? "CARD HOLDER" : ""); }
int BPOSLib_IssueName(char *s) { return put(s, current.invoice ? "VISA" : ""); }
int BPOSLib_InvoiceNum(void) { return (int)current.invoice; }
int BPOSLib_TotalsDebitAmt(void) { return totals.debit_amt; }
int BPOSLib_TotalsDebitNum(void) { return totals.debit_num; }
int BPOSLib_TotalsCreditAmt(void) { return totals.credit_amt; }
int BPOSLib_TotalsCreditNum(void) { return totals.credit_num; }
int BPOSLib_TotalsCancelledAmt(void) { return totals.cancelled_amt; }
int BPOSLib_TotalsCancelledNum(void) { return totals.cancelled_num; }
uchar BPOSLib_SignVerif(void) { return 0; }
int BPOSLib_Receipt(char *s) { return put(s, ""); }
int BPOSLib_emvAID(char *s) { return put(s, current.invoice ? "A0000000031010" : ""); }
int BPOSLib_EntryMode(void) { return current.invoice ? 7 : 0; }
int BPOSLib_TxnNum(void) { return (int)current.invoice; }
int BPOSLib_Amount(void) { return (int)current.amount; }
int BPOSLib_AddAmount(void) { return (int)current.add_amount; }
int BPOSLib_Currency(char *s) { return put(s, current.invoice ? "UAH" : ""); }
int BPOSLib_CurrencyCode(char *s) { return put(s, current.invoice ? "980" : ""); }
int BPOSLib_ScenarioData(char *s) { return put(s, ""); }
int BPOSLib_TerminalInfo(char *s) { return put(s, terminal_info); }

/* Functions that no job calls: they do nothing and leave buffers empty. */
#define NONE0(name) int BPOSLib_##name(void) { return 0; }
#define TEXT(name) int BPOSLib_##name(char *s) { return put(s, ""); }
NONE0(TermStatus) NONE0(Key) NONE0(TrnStatus) NONE0(TrnBatchNum) NONE0(DiscountAttribute) NONE0(GetTxnNum)
NONE0(ReqCurrReceipt) NONE0(ReadCard) NONE0(POSExTransaction) NONE0(CloseApp) NONE0(ReadBankCard)
NONE0(FlagAcquirer) NONE0(CheckTerminal) NONE0(ReqDataFile) NONE0(SlipPrinted)
TEXT(Track3) TEXT(RNK) TEXT(AddData) TEXT(DiscountName) TEXT(ECRDataTM) TEXT(LibraryVersion)
TEXT(CryptedData) TEXT(ExtraCardData) TEXT(DataFile) TEXT(PanHash) TEXT(SetExtraPrintData) TEXT(SetExtraXmlData)
int BPOSLib_UseMac(uchar type, const char *key) { return 0; }
int BPOSLib_PurchaseService(uchar merchant, unsigned int amount, const char *params) { return 0; }
int BPOSLib_IdentifyCard(uchar merchant, const char *currency, uchar account) { return 0; }
int BPOSLib_GetTxnDataByOrder(unsigned int order) { return 0; }
int BPOSLib_GetTxnDataByInv(unsigned int invoice, uchar merchant) { return 0; }
int BPOSLib_ReqReceiptByInv(unsigned int invoice, uchar merchant) { return 0; }
int BPOSLib_SetControlMode(int control) { return 0; }
int BPOSLib_ReadKey(uchar timeout) { return 0; }
int BPOSLib_DisplayText(uchar beep) { return 0; }
int BPOSLib_SetLine(uchar row, uchar col, char *text, uchar invert) { return 0; }
int BPOSLib_ExchangeStatuses(uchar status) { return 0; }
int BPOSLib_Completion(uchar merchant, unsigned int amount, char *rrn, unsigned int invoice) { return 0; }
int BPOSLib_Balance(uchar merchant, char *currency, uchar account) { return 0; }
int BPOSLib_Deposit(uchar merchant, unsigned int amount, char *currency, uchar account) { return 0; }
int BPOSLib_SelectApp(char *name, unsigned int index) { return 0; }
int BPOSLib_StartScenario(unsigned int id, char *data) { return 0; }
int BPOSLib_SendFile(char *path, uchar type, uchar command) { return 0; }
int BPOSLib_SetScreen(unsigned int screen) { return 0; }
int BPOSLib_CorrectTransaction(unsigned int amount, unsigned int add_amount) { return 0; }
int BPOSLib_CashAdvance(uchar merchant, unsigned int amount, char *currency, uchar account) { return 0; }
