/* Stand-in for Windows' user32.dll, with only GetDesktopWindow: there is no desktop window here, so it returns 0. */
void *GetDesktopWindow(void)
{
    return 0;
}
