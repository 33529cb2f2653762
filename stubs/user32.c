/* Stand-in for the Windows desktop's user32.dll: prints the wallpaper file it is given. */
#include <stdio.h>

int SystemParametersInfo(int action, int param, const char *file, int flags)
{
    printf("Desktop wallpaper: %s\n", file);
    fflush(stdout);
    return 1;
}
