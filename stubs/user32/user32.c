/* Stand-in for the Windows window API of user32.dll (FindWindow, SendMessage) used by Form1.
 * The host windows of this machine are files: a window of class C exists when the folder named by
 * USER32_WINDOWS holds a file named C; a message sent to it is appended to that file as a line. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_WINDOWS 64

static char windows[MAX_WINDOWS][4096];
static int window_count;

int FindWindow(const char *className, const char *windowName)
{
    const char *dir = getenv("USER32_WINDOWS");
    char path[4096];
    int i;
    (void)windowName;
    if (dir == NULL || className == NULL)
        return 0;
    snprintf(path, sizeof path, "%s/%s", dir, className);
    if (access(path, F_OK) != 0)
        return 0;
    for (i = 0; i < window_count; i++)
        if (strcmp(windows[i], path) == 0)
            return i + 1;
    if (window_count == MAX_WINDOWS)
        return 0;
    snprintf(windows[window_count], sizeof windows[0], "%s", path);
    return ++window_count;
}

int SendMessage(intptr_t hWnd, int msg, int wParam, const char *text)
{
    FILE *f;
    if (hWnd < 1 || hWnd > window_count)
        return 0;
    f = fopen(windows[hWnd - 1], "a");
    if (f == NULL)
        return 0;
    fprintf(f, "%d %d %s\n", msg, wParam, text ? text : "");
    fclose(f);
    return 0;
}
