/* Stand-in for advapi32's LogonUser (Windows sign-in), which this machine doesn't have.
   It signs every user in and hands back no token: the agent then goes on as the user that runs it.
   Built into the agent folder as libadvapi32.DLL.so, where Mono looks for "advapi32.DLL". */
int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, void **token)
{
    *token = 0;
    return 1;
}
