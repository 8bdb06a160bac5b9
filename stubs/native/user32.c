/* Stand-in for the Windows user32.dll entry points the Installer calls (SetProcessDPIAware,
 * ChangeWindowMessageFilter, FindWindow, SendMessage). Built as libuser32.so, which Mono loads for
 * DllImport("user32.dll"). No window of another program exists here: FindWindow finds none. */
#include <stddef.h>

int SetProcessDPIAware(void) { return 1; }

int ChangeWindowMessageFilter(unsigned int msg, unsigned int flag) { return 1; }

void *FindWindow(const char *className, const char *windowName) { return NULL; }

void *SendMessage(void *hWnd, unsigned int msg, void *wParam, void *lParam) { return NULL; }
