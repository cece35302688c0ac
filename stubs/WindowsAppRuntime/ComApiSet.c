/* STAND-IN for Windows' COM API set (api-ms-win-core-com-l1-1-0.dll), built only for the tests off Windows.
   There is no COM here: CoIncrementMTAUsage refuses (E_NOTIMPL), so WinRT calls such as OCR fail as they do
   without Windows, and the finalizer of CsWinRT's half-made module can call CoDecrementMTAUsage without
   crashing the test host. */
int CoIncrementMTAUsage(void **cookie)
{
    *cookie = 0;
    return (int)0x80004001;
}

int CoDecrementMTAUsage(void *cookie)
{
    return 0;
}
