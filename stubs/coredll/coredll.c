/* Stand-in for coredll.dll, the Windows CE shell's window calls that VDMclient's CurtainForm
 * imports. There is no CE shell here: FindWindow knows the shell's taskbar (HHTaskBar) and
 * the remote desktop window (TSSHELLWND) by a handle of its own, and MoveWindow and
 * SetForegroundWindow report the call on stderr and succeed.
 * Built with gcc into the output folder under the name coredll.dll. */
#include <stdio.h>
#include <string.h>

#define TASKBAR_HANDLE ((void *)1)
#define RDP_WINDOW_HANDLE ((void *)2)

void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
	if (lpClassName != NULL && strcmp(lpClassName, "HHTaskBar") == 0)
		return TASKBAR_HANDLE;
	if (lpClassName != NULL && strcmp(lpClassName, "TSSHELLWND") == 0)
		return RDP_WINDOW_HANDLE;
	return NULL;
}

int MoveWindow(void *hwnd, int x, int y, int width, int height, int repaint)
{
	fprintf(stderr, "coredll: MoveWindow(%p, %d, %d, %d, %d)\n", hwnd, x, y, width, height);
	return 1;
}

int SetForegroundWindow(void *hwnd)
{
	fprintf(stderr, "coredll: SetForegroundWindow(%p)\n", hwnd);
	return 1;
}
