/* Stand-in for the game client FantaTennis.exe (the game itself is not part of this project).
   A native program, so that Mono's process lookup counts it under the name FantaTennis; like the
   game's window, it stays running until it is ended. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
