/* Stand-in for KOVAN's VPOS PlusLite program (a Windows device, not available here): it only
   runs until it is ended, so that the agent's IsVposRunning finds a process named "VPosPlusLite". */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
