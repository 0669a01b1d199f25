/*
 * Stand-in for the locker card readers' native SDKs (RF009, RF008, RF003): a plain device
 * stand-in, built by gcc into libRF009.so, libRF008.so and libRF003.so beside the exe.
 * The card on the reader is the file that the LOCKER_CARD environment variable names, holding
 * the code written on it; no file means no card on the reader. Each call answers 0 or an error code.
 */
#include "card.h"

#define CARD "LOCKER_CARD"

/* buffer: 128 bytes; an erased card reads as "" */
int ReadCard(char *buffer)
{
    return read_card(CARD, buffer) < 0 ? NO_CARD : 0;
}

int WriteCard(const char *data)
{
    return write_card(CARD, data);
}

int ClearCard(void)
{
    return write_card(CARD, "");
}

/* url: 256 bytes, the address that the QR code for the short link code shows */
int GetQrCode(const char *code, char *url)
{
    snprintf(url, 256, "https://qr.locker.example/s/%s", code);
    return 0;
}
