/* Stand-in for Windows' dwmapi.dll (the desktop window manager), which Linux and Mono lack.
 * An X11 desktop has no DWM compositor to ask for a window's frame bounds, so the call always
 * fails with DWM_E_COMPOSITIONDISABLED and KyForm's screenshot mode keeps the form's Bounds.
 * Built as libdwmapi.so beside PaylamaAcici.exe, where Mono's DllImport finds it. */
int DwmGetWindowAttribute(void *hwnd, int attr, void *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return (int)0x80263001; /* DWM_E_COMPOSITIONDISABLED */
}
