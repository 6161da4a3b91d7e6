/* Stand-in for Sberbank's pilot_nt.dll card terminal driver (a device that cannot be had here)
 * and for the two kernel32.dll calls the adapter makes (SetDllDirectory, GlobalFree); Mono maps
 * both DLL names to this library through Veltelix.SberbankPilotNtDriverAdapter.dll.config.
 * The pinpad counts as set up when the driver folder given to SetDllDirectory holds pinpad.conf
 * (lines "Balance=<kopecks>", "Spasibo=<bonus kopecks>"); otherwise _TestPinpad and the card and
 * day calls answer NOPINPAD (99). A purchase over Balance is refused with NO_MONEY (4451); one
 * paid partly by Spasibo bonuses answers SPASIBO (4353). A purchase waits suspended until commit
 * or rollback, a refund by RRN finds its purchase, and close_day reports (then clears) the day's
 * operations and totals, leaving out rolled-back purchases.
 * Exports only what the adapter's called methods reach. Build: gcc -shared -fPIC -o libpilot_nt.so pilot_nt.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define SUCCESS 0
#define NOPINPAD 99
#define SPASIBO 4353
#define NO_MONEY 4451
#define NOT_FOUND 1 /* the stand-in's own refusal: no such operation */

#pragma pack(push, 1)
typedef struct {
    int TType; int Amount; char RCode[3]; char Message[16]; int CType; char *Check;
} AUTHANSWER;
typedef struct {
    AUTHANSWER ans; char AuthCode[7]; char CardID[25]; int ErrorCode; char TransDate[20];
    int TransNumber; int SberOwnCard; char Hash[41]; char Track3[104]; unsigned RequestID;
    unsigned Department; char RRN[13]; unsigned CurrencyCode; unsigned char CardEntryMode;
    char CardName[33]; char AID[33]; char FullErrorText[128];
} AUTHANSWER13;
#pragma pack(pop)

enum { AUTHORIZED, SUSPENDED, COMMITTED, ROLLED_BACK, REFUNDED };
typedef struct { int type; int amount; unsigned dept; char rrn[13]; int state; } Trx;

static char folder[1024];
static Trx day[1000];
static int count, seq;

static long conf(const char *key)
{
    char path[1100], line[256];
    long value = -1;
    snprintf(path, sizeof path, "%s/pinpad.conf", folder);
    FILE *f = fopen(path, "r");
    if (!f) return -2;
    size_t n = strlen(key);
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, key, n) && line[n] == '=') value = atol(line + n + 1);
    fclose(f);
    return value;
}

static int pinpad(void) { return conf("") != -2; }

int SetDllDirectory(const char *path) { snprintf(folder, sizeof folder, "%s", path ? path : ""); return 1; }
void *GlobalFree(void *mem) { free(mem); return NULL; }
int _SetConfigData(const char *data) { return SUCCESS; }
int _TestPinpad(void) { return pinpad() ? SUCCESS : NOPINPAD; }
void _Done(void) {}

static char *slip(const char *title, const char *body)
{
    char *s = malloc(strlen(title) + strlen(body) + 64);
    sprintf(s, "СБЕРБАНК\n%s\n%s", title, body);
    return s;
}

static Trx *find(int type, int state, int amount, const char *rrn)
{
    for (int i = count - 1; i >= 0; i--)
        if (day[i].type == type && day[i].state == state && (amount < 0 || day[i].amount == amount)
            && (!rrn || !strcmp(day[i].rrn, rrn)))
            return &day[i];
    return NULL;
}

int _card_authorize13(const char *track2, AUTHANSWER13 *a)
{
    char body[256];
    int code = SUCCESS;
    long balance = conf("Balance"), bonus = 0;
    if (balance == -2) return NOPINPAD;
    if (count == sizeof day / sizeof *day) return NOT_FOUND;
    Trx *t = &day[count];
    if (a->ans.TType == 3) {
        Trx *p = find(1, COMMITTED, -1, a->RRN);
        if (!p) p = find(1, AUTHORIZED, -1, a->RRN);
        if (!p || a->ans.Amount > p->amount) return NOT_FOUND;
        p->state = REFUNDED;
        snprintf(t->rrn, sizeof t->rrn, "%s", a->RRN);
    } else {
        if ((bonus = conf("Spasibo")) > 0) code = SPASIBO; else bonus = 0;
        if (bonus > a->ans.Amount) bonus = a->ans.Amount;
        if (balance >= 0 && a->ans.Amount - bonus > balance) return NO_MONEY;
        time_t now = time(NULL);
        strftime(t->rrn, 7, "%y%m%d", localtime(&now));
        snprintf(t->rrn + 6, 7, "%06d", ++seq);
        snprintf(a->RRN, sizeof a->RRN, "%s", t->rrn);
    }
    t->type = a->ans.TType; t->amount = a->ans.Amount; t->dept = a->Department;
    t->state = t->type == 3 ? COMMITTED : AUTHORIZED;
    count++;
    snprintf(a->AuthCode, sizeof a->AuthCode, "%06u", (t->amount * 7919u + count * 104729u) % 1000000);
    strcpy(a->ans.RCode, "00");
    snprintf(body, sizeof body, "ОТДЕЛ: %u\nСУММА: %d.%02d\nСПАСИБО: %ld.%02ld\nRRN: %s\nКОД АВТ.: %s\nОДОБРЕНО",
             t->dept, t->amount / 100, t->amount % 100, bonus / 100, bonus % 100, t->rrn, a->AuthCode);
    a->ans.Check = slip(t->type == 3 ? "ВОЗВРАТ" : "ОПЛАТА", body);
    return code;
}

static int move(int amount, int from, int to)
{
    if (!pinpad()) return NOPINPAD;
    Trx *t = find(1, from, amount, NULL);
    if (!t) return NOT_FOUND;
    t->state = to;
    return SUCCESS;
}

int _SuspendTrx(int amount, const char *track2) { return move(amount, AUTHORIZED, SUSPENDED); }
int _CommitTrx(int amount, const char *track2) { return move(amount, SUSPENDED, COMMITTED); }
int _RollbackTrx(int amount, const char *track2) { return move(amount, SUSPENDED, ROLLED_BACK); }

int _close_day(AUTHANSWER *a)
{
    char body[8192] = "", line[128];
    long sums[2] = {0, 0};
    int counts[2] = {0, 0};
    if (!pinpad()) return NOPINPAD;
    for (int i = 0; i < count; i++) {
        int refund = day[i].type == 3;
        if (day[i].state == ROLLED_BACK) continue;
        counts[refund]++; sums[refund] += day[i].amount;
        snprintf(line, sizeof line, "%s %s %d.%02d\n", refund ? "ВОЗВРАТ" : "ОПЛАТА", day[i].rrn,
                 day[i].amount / 100, day[i].amount % 100);
        if (strlen(body) + strlen(line) < sizeof body - 128) strcat(body, line);
    }
    snprintf(line, sizeof line, "ОПЛАТ: %d НА %ld.%02ld\nВОЗВРАТОВ: %d НА %ld.%02ld", counts[0],
             sums[0] / 100, sums[0] % 100, counts[1], sums[1] / 100, sums[1] % 100);
    strcat(body, line);
    count = 0;
    strcpy(a->RCode, "00");
    a->Check = slip("СВЕРКА ИТОГОВ", body);
    return SUCCESS;
}

