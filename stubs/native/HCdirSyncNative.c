/* Stand-in for the Windows DLLs HCdirSyncOps.dll and CalleNo.dll and for the user32 (LoadCursor, SetCursor)
 * and shell32 (SHFileOperation) imports of the UI; native.targets copies it as libHCdirSyncOps.so, libCalleNo.so,
 * libuser32.so, libshell32.so. Mono on Linux passes strings (CharSet Ansi and Auto) as UTF-8, bool as 4-byte int. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* #region Encrypt / Decrypt */
/* Ciphertext = hex(text XOR key) + hex(check byte). Decrypt returns other text unchanged.
   Results live in a per-thread buffer until the thread's next call. */
static const char s_szKey[] = "HCdirSync-ObviNex";
static const char s_szHex[] = "0123456789abcdef";
static __thread char *s_pBuf;
static __thread size_t s_nBuf;

static char *GetBuffer(size_t nLen)
{
    if (nLen + 1 > s_nBuf)
    {
        char *pNew = realloc(s_pBuf, nLen + 1);
        if (pNew == NULL)
            return NULL;
        s_pBuf = pNew;
        s_nBuf = nLen + 1;
    }
    return s_pBuf;
}

static unsigned char NextCheck(unsigned char bCheck, unsigned char b)
{
    return (unsigned char)(bCheck * 31 + b);
}

static int HexValue(char c)
{
    const char *p = c >= '0' ? strchr(s_szHex, c | 0x20) : NULL;
    return p ? (int)(p - s_szHex) : -1;
}

const char *Encrypt(const char *szText)
{
    size_t nLen = szText ? strlen(szText) : 0, nKey = sizeof(s_szKey) - 1, i;
    unsigned char bCheck = 0x5A, b;
    char *szOut;

    if (nLen == 0 || (szOut = GetBuffer(nLen * 2 + 2)) == NULL)
        return "";
    for (i = 0; i < nLen; i++)
    {
        bCheck = NextCheck(bCheck, (unsigned char)szText[i]);
        b = (unsigned char)szText[i] ^ (unsigned char)s_szKey[i % nKey];
        szOut[2 * i] = s_szHex[b >> 4];
        szOut[2 * i + 1] = s_szHex[b & 15];
    }
    szOut[2 * nLen] = s_szHex[bCheck >> 4];
    szOut[2 * nLen + 1] = s_szHex[bCheck & 15];
    szOut[2 * nLen + 2] = 0;
    return szOut;
}

const char *Decrypt(const char *szCipher)
{
    size_t nHex = szCipher ? strlen(szCipher) : 0, nLen = nHex / 2, nKey = sizeof(s_szKey) - 1, i;
    unsigned char bCheck = 0x5A;
    int iHigh, iLow, bValid = nHex >= 4 && nHex % 2 == 0;
    char *szOut = GetBuffer(nHex);

    if (szOut == NULL)
        return "";
    for (i = 0; bValid && i < nLen; i++)
    {
        iHigh = HexValue(szCipher[2 * i]);
        iLow = HexValue(szCipher[2 * i + 1]);
        if (iHigh < 0 || iLow < 0)
            bValid = 0;
        else if (i == nLen - 1)
            bValid = bCheck == (unsigned char)(iHigh * 16 + iLow);
        else
        {
            szOut[i] = (char)((iHigh * 16 + iLow) ^ (unsigned char)s_szKey[i % nKey]);
            bValid = szOut[i] != 0;
            bCheck = NextCheck(bCheck, (unsigned char)szOut[i]);
        }
    }
    if (bValid)
        szOut[nLen - 1] = 0;
    else
        memcpy(szOut, szCipher ? szCipher : "", nHex + 1);
    return szOut;
}
/* #endregion */

/* #region Licensing: always refused, nothing can make these pass */
const char *ADSyncLimits(int *pbIsDemo, int *pbIsExpired, int *pbIsActivated, int *pbIsLicensed,
                         int *pnRemainingDays, int *pnSyncLimits, int *pbIsBlocked, int *pbIsRental,
                         int *pbIsAnnual, char *szSupportDate)
{
    /* an expired trial: every reader (AllowSync, LicensingLimitations, LoggingEx) refuses on it */
    *pbIsDemo = *pbIsExpired = 1;
    *pbIsActivated = *pbIsLicensed = *pbIsBlocked = *pbIsRental = *pbIsAnnual = 0;
    *pnRemainingDays = *pnSyncLimits = 0;
    if (szSupportDate != NULL)
        szSupportDate[0] = 0;
    return "Not activated";
}

static int Refuse(char *szError, const char *szMessage)
{
    if (szError != NULL)
        strcpy(szError, szMessage); /* callers pass StringBuilder(256) */
    return 0;
}

int ActivateSerial(const char *szKey, char *szError)
{
    return Refuse(szError, "Licence server unavailable: activation refused");
}

int SubmitSPLAReport(const char *szReport, const char *szServiceType, char *szError)
{
    return Refuse(szError, "Licence server unavailable: SPLA report not submitted");
}

int RefreshSerial(char *szError)
{
    return Refuse(szError, "Licence server unavailable: licence not refreshed");
}
/* #endregion */

/* #region user32: cursors. Mono's WinForms draws handle 0 as the default cursor; a made-up handle would reach
   XDefineCursor and print an X11 BadCursor error each time the pointer enters the control. */
static void *s_hCursor;

void *LoadCursor(void *hInstance, int iCursorName)
{
    return NULL;
}

void *SetCursor(void *hCursor)
{
    void *hPrevious = s_hCursor;
    s_hCursor = hCursor;
    return hPrevious;
}
/* #endregion */

/* #region shell32: SHFileOperation, FO_DELETE moves the file into ".trash" beside it */
typedef struct
{
    void *hwnd;
    unsigned int wFunc;
    const char *pFrom;
    const char *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const char *lpszProgressTitle;
} SHFILEOPSTRUCT;

static int MoveToTrash(const char *szPath)
{
    char szTrash[4096], szTarget[4200];
    const char *pSlash = strrchr(szPath, '/');
    const char *szName = pSlash ? pSlash + 1 : szPath;
    int nDir = pSlash ? (int)(pSlash - szPath) + 1 : 0, i;
    struct stat st;

    if (strlen(szPath) > 4000)
        return ENAMETOOLONG;
    if (*szName == 0 || lstat(szPath, &st) != 0)
        return *szName == 0 ? EINVAL : errno;
    snprintf(szTrash, sizeof(szTrash), "%.*s.trash", nDir, szPath);
    if (mkdir(szTrash, 0777) != 0 && errno != EEXIST)
        return errno;
    snprintf(szTarget, sizeof(szTarget), "%s/%s", szTrash, szName);
    for (i = 1; lstat(szTarget, &st) == 0; i++)
        snprintf(szTarget, sizeof(szTarget), "%s/%s.%d", szTrash, szName, i);
    return rename(szPath, szTarget) == 0 ? 0 : errno;
}

int SHFileOperation(SHFILEOPSTRUCT *pOp)
{
    int iResult;

    if (pOp == NULL || pOp->wFunc != 3 /* FO_DELETE */)
        return 120; /* ERROR_CALL_NOT_IMPLEMENTED */
    if (pOp->pFrom == NULL || pOp->pFrom[0] == 0)
        return 2; /* ERROR_FILE_NOT_FOUND */
    /* pFrom is a double-NUL-terminated list, but Mono cuts marshalled strings at the first NUL:
       only the first name arrives, reading on would leave the buffer */
    iResult = MoveToTrash(pOp->pFrom);
    pOp->fAnyOperationsAborted = iResult != 0;
    return iResult;
}
/* #endregion */
