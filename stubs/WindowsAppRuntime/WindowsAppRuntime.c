/* STAND-IN for Microsoft.WindowsAppRuntime.dll, built only for the tests off Windows.
   The app's module initializer (UndockedRegFreeWinRT-AutoInitializer.cs) calls this one function
   when its assembly loads; here there is no Windows App SDK runtime to load, so it reports success. */
int WindowsAppRuntime_EnsureIsLoaded(void)
{
    return 0;
}
