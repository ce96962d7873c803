/*
 * Stand-in for the Procman window, as ProcmanHelperSvc reaches it through user32; not part of
 * the product. FindWindow finds the window while PROCMAN_MESSAGES names a file; PostMessage
 * appends "msg wParam lParam" (decimal) to that file, one line a message.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

void *FindWindow(const void *lpClassName, const void *lpWindowName)
{
    return getenv("PROCMAN_MESSAGES") ? (void *)1 : NULL;
}

int PostMessage(void *hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    const char *path = getenv("PROCMAN_MESSAGES");
    FILE *file;

    if (!hWnd || !path || !(file = fopen(path, "a")))
        return 0;
    fprintf(file, "%u %ld %ld\n", msg, (long)wParam, (long)lParam);
    fclose(file);
    return 1;
}
