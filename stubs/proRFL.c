/*
 * Stand-in for proRFL.dll, the native library of the hotel door-lock card encoder: a plain device
 * stand-in, built by gcc into libproRFL.so beside the exe.
 * The card on the encoder is the file that the PRORFL_CARD environment variable names, holding the
 * card data; no file means no card, and an empty file is a blank card. Card data is "551501", the
 * card type (F blank, 6 guest) and, on a guest card, the dlsCoID in four hex digits, the six-character
 * lock number and the begin and end times (yyMMddHHmm). Each call answers 0 or an error code.
 */
#include <string.h>
#include "card.h"

#define CARD "PRORFL_CARD"
#define BLANK_CARD "551501F"

int initializeUSB(unsigned char flagUSB)
{
    return 0;
}

int Buzzer(unsigned char flagUSB, int t)
{
    return 0;
}

/* buffer: 128 bytes */
int ReadCard(unsigned char flagUSB, char *buffer)
{
    int n = read_card(CARD, buffer);
    if (n == 0)
        strcpy(buffer, BLANK_CARD);
    return n < 0 ? NO_CARD : 0;
}

int GuestCard(unsigned char flagUSB, int dlsCoID, int CardNo, int dai, unsigned char llock, unsigned char pdoors,
              const char *BTime, const char *ETime, const char *LockNo, const char *bufHexStr)
{
    char data[128];
    if (strlen(LockNo) != 6 || strlen(BTime) != 10 || strlen(ETime) != 10)
        return 2;
    snprintf(data, sizeof data, "5515016%04X%s%s%s", dlsCoID, LockNo, BTime, ETime);
    return write_card(CARD, data);
}

int CardErase(unsigned char flagUSB, int dlsCoID, const char *bufHexStr)
{
    return write_card(CARD, BLANK_CARD);
}

/* 0 and the lock number in LockNo (six bytes, no terminator), 1 unreadable data, 2 another
 * dlsCoID, 3 not a guest card */
int GetGuestLockNoByCardDataStr(int dlsCoID, const char *CardDataStr, char *LockNo)
{
    unsigned int cardCoID;
    if (strlen(CardDataStr) < 7 || strncmp(CardDataStr, "551501", 6) != 0)
        return 1;
    if (CardDataStr[6] != '6')
        return 3;
    if (strlen(CardDataStr) < 17 || sscanf(CardDataStr + 7, "%4X", &cardCoID) != 1)
        return 1;
    if ((int)cardCoID != dlsCoID)
        return 2;
    memcpy(LockNo, CardDataStr + 11, 6);
    return 0;
}
