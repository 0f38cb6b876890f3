/* Stand-in for Windows' wininet.dll, built into libwininet.so beside DC2886AUpdater.exe: only
   InternetGetConnectedState, which reports a LAN connection, through a proxy when the environment
   names one as Mono's WebClient reads it (https_proxy or http_proxy). */
#include <stdlib.h>

#define INTERNET_CONNECTION_LAN 0x2
#define INTERNET_CONNECTION_PROXY 0x4

int InternetGetConnectedState(int *flags, int reserved)
{
    *flags = INTERNET_CONNECTION_LAN;
    if (getenv("https_proxy") != NULL || getenv("http_proxy") != NULL) {
        *flags |= INTERNET_CONNECTION_PROXY;
    }
    return 1;
}
