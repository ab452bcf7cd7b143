/* Stand-in for the Windows API advapi32.dll's SetServiceStatus, which does not exist on Linux.
   mono-service keeps the service's state itself, so the report is accepted and nothing else is done.
   Mapped for RalmeVik by the <dllmap> in RalmeVik.exe.config. */
int SetServiceStatus(void *handle, void *status)
{
    (void)handle;
    (void)status;
    return 1;
}
