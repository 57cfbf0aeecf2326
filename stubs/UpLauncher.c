/* Stand-in for the launcher, UpLauncher.exe, which is another program and not available here.
   It appends its process id to launched.txt in its working directory, then waits until killed. */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    FILE *f = fopen("launched.txt", "a");
    if (f) { fprintf(f, "%d\n", (int)getpid()); fclose(f); }
    for (;;) pause();
}
