/* Stand-in for Windows' dwmapi.dll, which Mono lacks: the form sets its dark title bar through
   DwmSetWindowAttribute when its handle is created. Built as libdwmapi.so beside the exe; it does
   nothing and answers S_OK. */
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return 0;
}
