/* Stand-in for the agent's native library: the agent is a host program that these machines lack.
   Its state comes from the environment of the process that loads it:
   AGENT_STATUS (0 not installed, the default; 1 installed, not running; 2 running),
   AGENT_ESN and AGENT_LAST_CALL (local time, "2026-12-10 08:00:00"). */
#include <stdlib.h>
#include <time.h>

int CheckStatus(void)
{
    const char *status = getenv("AGENT_STATUS");
    return status ? atoi(status) : 0;
}

const char *GetEsn(void)
{
    return getenv("AGENT_ESN");
}

const char *GetLastCallTime(void)
{
    return getenv("AGENT_LAST_CALL");
}

/* A call made now: only a running agent calls. */
int ForceCall(void)
{
    char now[32];
    time_t t = time(NULL);

    if (CheckStatus() != 2)
    {
        return 0;
    }

    strftime(now, sizeof now, "%Y-%m-%d %H:%M:%S", localtime(&t));
    return setenv("AGENT_LAST_CALL", now, 1) == 0;
}
