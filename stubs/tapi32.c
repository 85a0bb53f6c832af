/* Stand-in for Windows Telephony (tapi32.dll), which this machine doesn't have; built as libtapi32.so beside
   IntegratorHelper.exe. It has no lines; the pending make-call request (the address that another program
   asked to dial) is taken from the environment variable TAPI_REQUEST_MAKECALL. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define LINEERR_NOREQUEST 0x80000045
#define TAPIMAXDESTADDRESSSIZE 80

static unsigned nextLineApp = 1;

int lineInitialize(unsigned *lphLineApp, unsigned hInstance, void *lpfnCallback, const char *lpszAppName, unsigned *lpdwNumDevs)
{
    *lphLineApp = nextLineApp++;
    *lpdwNumDevs = 0;
    return 0;
}

int lineRegisterRequestRecipient(unsigned hLineApp, unsigned dwRegistrationInstance, unsigned dwRequestMode, unsigned bEnable)
{
    return 0;
}

int lineGetRequest(unsigned hLineApp, unsigned dwRequestMode, char *lpRequestBuffer)
{
    const char *destAddress = getenv("TAPI_REQUEST_MAKECALL");
    if (destAddress == NULL || *destAddress == '\0')
    {
        return (int)LINEERR_NOREQUEST;
    }
    strncpy(lpRequestBuffer, destAddress, TAPIMAXDESTADDRESSSIZE - 1);
    lpRequestBuffer[TAPIMAXDESTADDRESSSIZE - 1] = '\0';
    return 0;
}

int lineShutdown(unsigned hLineApp)
{
    return 0;
}

int lineConfigProvider(void *hwndOwner, unsigned dwPermanentProviderID)
{
    fprintf(stderr, "lineConfigProvider: configuring provider %u\n", dwPermanentProviderID);
    return 0;
}
