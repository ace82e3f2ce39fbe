/*
 * Stand-in for the three Win32 calls of the sheet list's tooltip (ToolTipListBox): there is no
 * user32 or gdi32 under Mono. A Mono dllmap in the plug-in's Underlay.dll.config maps both
 * libraries to this one. Text is measured at a plain fixed character size.
 */
typedef struct { int cx; int cy; } SIZE;

#define CHAR_WIDTH 7
#define CHAR_HEIGHT 13

/* The window's handle serves as its device context. */
void *GetDC(void *hwnd) { return hwnd; }

int ReleaseDC(void *hwnd, void *hdc) { return 1; }

int GetTextExtentPoint32(void *hdc, const char *str, int len, SIZE *size)
{
    int n = 0;
    while (n < len && str[n] != 0)
        n++;
    size->cx = n * CHAR_WIDTH;
    size->cy = CHAR_HEIGHT;
    return 1;
}
