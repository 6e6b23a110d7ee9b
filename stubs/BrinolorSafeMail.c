/*
 * Stand-in for the companion application BrinolorSafeMail.exe, which start launches and stop ends.
 * Native, so that Mono names its process BrinolorSafeMail; it waits until it is signalled. Like a
 * windowed program it keeps no console, so it holds no caller's output open.
 */
#include <unistd.h>

int main(void)
{
    close(0);
    close(1);
    close(2);
    pause();
    return 0;
}
