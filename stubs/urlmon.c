/*
 * Stand-in for Windows' urlmon.dll, for running under Mono (the exe's config maps urlmon.dll to
 * the library built from this file). Only the call the program makes is here: it turns off
 * Internet Explorer's navigation click sound, which this machine does not have, so it only
 * reports success (S_OK).
 */
int CoInternetSetFeatureEnabled(int featureEntry, unsigned int flags, int enable)
{
    (void)featureEntry;
    (void)flags;
    (void)enable;
    return 0;
}
