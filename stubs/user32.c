/* Stand-in for user32.dll's MessageBox, which Mono lacks on Linux: instead of showing a box,
   it prints "[caption] text" on standard output and returns IDOK. */
#include <stdio.h>

int MessageBox(void *hWnd, const char *text, const char *caption, unsigned int type)
{
    (void)hWnd;
    (void)type;
    printf("[%s] %s\n", caption, text);
    fflush(stdout);
    return 1; /* IDOK */
}
