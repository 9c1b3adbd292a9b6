/* Stand-in for the Windows host's kernel32 SetThreadExecutionState (display power request), used off Windows
   through the dllmap in OdakYKS.exe.config: it keeps the flags asked for and returns the previous ones. */
static unsigned int state = 0x80000000u; /* ES_CONTINUOUS */

unsigned int SetThreadExecutionState(unsigned int flags) { unsigned int previous = state; state = flags; return previous; }
