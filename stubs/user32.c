/* Stand-in for Windows' user32.dll under Mono, which loads it as libuser32.dll.so beside the exe.
   Only DestroyIcon, which the tray badge calls: Mono's icons own no native handle to free, so
   there is nothing to destroy and it reports success. */
int DestroyIcon(void *handle)
{
    (void)handle;
    return 1;
}
