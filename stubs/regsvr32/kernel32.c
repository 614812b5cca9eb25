/* Stand-in for the Windows console function GetConsoleWindow (kernel32.dll) that TorveRia
   calls to hide its window when run with /q or /silent. Built as libkernel32.so beside TorveRia.exe,
   where Mono looks for "kernel32.dll". A program here has no console window: it returns none (NULL),
   so TorveRia never calls ShowWindow. */
void *GetConsoleWindow(void)
{
    return 0;
}
