/*
 * Part of the device stand-ins (RFReader.c, proRFL.c): the card on the device is the file that an
 * environment variable names; no file means no card on the device.
 */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define NO_CARD 1

static const char *card_path(const char *env)
{
    const char *path = getenv(env);
    return path != NULL && access(path, F_OK) == 0 ? path : NULL;
}

/* buffer: 128 bytes; returns the length read, or -1 with no card */
static int read_card(const char *env, char *buffer)
{
    const char *path = card_path(env);
    FILE *f;
    size_t n;
    if (path == NULL || (f = fopen(path, "r")) == NULL)
        return -1;
    n = fread(buffer, 1, 127, f);
    buffer[n] = '\0';
    fclose(f);
    return (int)n;
}

static int write_card(const char *env, const char *data)
{
    const char *path = card_path(env);
    FILE *f;
    if (path == NULL || (f = fopen(path, "w")) == NULL)
        return NO_CARD;
    fputs(data, f);
    fclose(f);
    return 0;
}
