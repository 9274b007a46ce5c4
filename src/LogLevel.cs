namespace Main3DViewLIB;

/// <summary>
/// Integer levels that the native library passes to its log callback.
/// </summary>
public enum LogLevel
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warn = 3,
    Error = 4,
    Fatal = 5,
}
