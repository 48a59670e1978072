/* Stand-in for Windows' dwmapi.dll, built as libdwmapi.so beside window.exe where there is no
   Desktop Window Manager. It takes no attribute: the title bar stays as the system draws it. */
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
    return 0; /* S_OK */
}
