/* Stand-in per user32.dll di Windows, che su Linux manca: le tre funzioni importate da COMClass.
   Qui non esiste una finestra: ogni messaggio viene stampato come la finestra lo riceverebbe, col suo nome registrato. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>

typedef struct
{
    intptr_t dwData;
    int cbData;
    unsigned char *lpData;
} COPYDATASTRUCT;

static char *names[256];
static int count = 0;

int RegisterWindowMessage(const char *lpString)
{
    int i;
    for (i = 0; i < count; i++)
        if (strcmp(names[i], lpString) == 0) return 0xC000 + i;
    names[count] = strdup(lpString);
    return 0xC000 + count++;
}

static const char *name(int msg)
{
    return (msg >= 0xC000 && msg < 0xC000 + count) ? names[msg - 0xC000] : "?";
}

intptr_t PostMessage(intptr_t hwnd, int wMsg, intptr_t wParam, intptr_t lParam)
{
    printf("PostMessage %s wParam=%ld lParam=%ld\n", name(wMsg), (long)wParam, (long)lParam);
    fflush(stdout);
    return 1;
}

intptr_t SendMessage(intptr_t hwnd, int wMsg, int wParam, COPYDATASTRUCT *lParam)
{
    int i;
    printf("SendMessage %s:", name(wMsg));
    for (i = 0; i < lParam->cbData; i++) printf(" %02X", lParam->lpData[i]);
    printf("\n");
    fflush(stdout);
    return 0;
}
