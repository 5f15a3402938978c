/* Stand-in for the installed DiningManagerSk.exe that the updater ends and starts.
   Build: cc -o FOLDER/DiningManagerSk.exe stubs/DiningManagerSk.c
   It prints on one line the arguments it was started with, then waits until it is killed. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    for (int i = 1; i < argc; i++)
    {
        printf(i > 1 ? " %s" : "%s", argv[i]);
    }
    printf("\n");
    fflush(stdout);
    for (;;)
    {
        pause();
    }
}
