/* Stand-in for the Windows service control manager (advapi32.dll), built as libadvapi32.so so
 * that Mono finds it for ElraRaService's DllImport. There is no service manager to report to
 * here, so SetServiceStatus answers success. */
int SetServiceStatus(void *handle, void *status)
{
    (void)handle;
    (void)status;
    return 1;
}
