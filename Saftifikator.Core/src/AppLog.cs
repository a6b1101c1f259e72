namespace Saftifikator.Core;

/// <summary>
/// The program's log: one file a day under <see cref="AppPaths.Logs"/>. Writing the log never stops the program.
/// </summary>
public static class AppLog
{
    static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.Logs, $"saftifikator-{DateTime.Today:yyyy-MM-dd}.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? exception) => Write("ГРЕШКА", message + (exception is null ? "" : Environment.NewLine + exception));

    /// <summary>Logs the exception and returns the text the user is shown.</summary>
    public static string Friendly(Exception exception, string what)
    {
        Error(what, exception);
        var inner = exception is AggregateException { InnerException: { } first } ? first : exception;
        return $"{what.TrimEnd('…', '.')} — не стана.\n\n{inner.Message}\n\nПодробностите са в лога: {FilePath}";
    }

    static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.Logs);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* a log that cannot be written is no reason to stop */ }
    }
}
