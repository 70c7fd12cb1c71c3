/*
 * Stand-in for user32.dll's SendMessage, which SelectButton.Note calls to set a command link's
 * note. Mono's Windows Forms on Linux has no native button to take it, so it does nothing.
 * PsmDevice.exe.config maps user32.dll to this library.
 */
#include <stdint.h>

intptr_t SendMessage(void *hWnd, int msg, intptr_t wParam, const void *lParam)
{
	return 0;
}
