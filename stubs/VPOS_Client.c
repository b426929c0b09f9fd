/* Stand-in for KOVAN's C:\KOVAN\VPOS_Client.dll, the card reader and the VAN approval network
   behind VPOS PlusLite (a Windows device, not available here). It exports KovanAuthPlusTotal
   with the 42 buffers of the agent's DllImport and fills only what the agent reads back.
   KOVAN_STANDIN_ERROR=<4 digits> answers that error code with no approval number, except 5003
   (IC chip unreadable) to an S3, the fallback that does not read the chip. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef unsigned char *B;

static int blank(const B value, int length)
{
    for (int i = 0; i < length; i++)
        if (value[i] != ' ') return 0;
    return 1;
}

/* A white 1x1 24-bit BMP standing in for the customer's signature. */
static int write_signature(const char *name)
{
    static const unsigned char bmp[58] = {
        'B', 'M', 58, 0, 0, 0, 0, 0, 0, 0, 54, 0, 0, 0,
        40, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 24, 0, 0, 0, 0, 0, 4, 0, 0, 0,
        0x13, 0x0b, 0, 0, 0x13, 0x0b, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        0xff, 0xff, 0xff, 0 };
    char path[80];
    mkdir("C:\\KOVAN", 0755);
    snprintf(path, sizeof path, "C:\\KOVAN/%s", name);
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    int ok = fwrite(bmp, 1, sizeof bmp, file) == sizeof bmp;
    return fclose(file) == 0 && ok;
}

int KovanAuthPlusTotal(
    B tcode, B tid, B halbu, B tamt, B oriDate, B oriAuthNo, B transactionSerial, B idno,
    B amountFlag, B taxAmount, B serviceFeeAmount, B taxFreeAmount, B filler, B pgDataFlag,
    B pgDataLength, B pgData, B set1, B set2, B set3,
    B rTran, B rError, B rCard, B rInstallment, B rAmount, B rDate, B rTime, B rApproval,
    B rMerchant, B rSerial, B rIssue, B rPurchase, B rSign, B rMessage1, B rMessage2,
    B rMessage3, B rMessage4, B rFiller, B rPgDataLength, B rPgData, B get1, B get2, B get3)
{
    char code[3] = { (char)tcode[0], (char)tcode[1], 0 };
    int card = !strcmp(code, "S0") || !strcmp(code, "S3") || !strcmp(code, "S1");
    int cancel = !strcmp(code, "S1") || !strcmp(code, "42");
    if (!card && strcmp(code, "41") && strcmp(code, "42")) return -6;
    if (cancel && blank(oriDate, 6)) return -8;
    if (cancel && blank(oriAuthNo, 12)) return -9;

    const char *error = getenv("KOVAN_STANDIN_ERROR");
    if (error && strlen(error) == 4 && strspn(error, "0123456789") == 4 && (strcmp(error, "5003") || strcmp(code, "S3")))
    {
        memcpy(rError, error, 4);
        return 0;
    }

    char serial[13] = { 0 };
    memcpy(serial, transactionSerial, 12);
    time_t now = time(NULL);
    struct tm local;
    localtime_r(&now, &local);

    memcpy(rError, "0000", 4);
    memcpy(rAmount, tamt, 9);
    strftime((char *)rDate, 7, "%y%m%d", &local);
    strftime((char *)rTime, 7, "%H%M%S", &local);
    memcpy(rSerial, serial, 12);
    sprintf((char *)rApproval, "%s%06ld", card ? "30" : "50", atol(serial) % 1000000);
    if (card)
    {
        strcpy((char *)rCard, "540926******4821");
        strcpy((char *)rIssue, "STAND-IN CARD");
    }
    if (card && !cancel)
    {
        char name[51];
        snprintf(name, sizeof name, "SIGN_%s_%s.bmp", (char *)rDate, (char *)rApproval);
        if (write_signature(name)) strcpy((char *)rSign, name);
    }
    return 0;
}
