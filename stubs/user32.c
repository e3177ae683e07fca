/* Stand-in for user32.dll under Mono on Linux: Studio's Main calls SetProcessDPIAware, which has
 * nothing to do here. */
int SetProcessDPIAware(void) { return 1; }
