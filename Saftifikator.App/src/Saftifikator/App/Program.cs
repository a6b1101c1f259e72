namespace Saftifikator.App;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Глобален handler — необработеното изключение не убива приложението тихо,
        // а се логва и показва пълният му текст.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // This covers exceptions on the UI thread only.
        Application.ThreadException += (_, e) =>
        {
            Core.AppLog.Error("Необработена грешка в екрана", e.Exception);
            MessageBox.Show("Възникна грешка. Подробностите са записани в лога.\n\n" + e.Exception.Message,
                "Сафтификатор", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        var form = new MainForm();
        // --shots <папка>: папка за проверка, по желание с период, филтър и импорт.
        int i = System.Array.IndexOf(args, "--shots");
        // The period, filter and import flags are read only after a --shots flag that has a value;
        // otherwise they are ignored.
        if (i >= 0 && i + 1 < args.Length)
        {
            form.ShotsDir = args[i + 1];
            int y = System.Array.IndexOf(args, "--year"), m = System.Array.IndexOf(args, "--month");
            // Year and month are applied only when both flags have a numeric value; otherwise the
            // run keeps the month the form starts with.
            if (y >= 0 && m >= 0 && y + 1 < args.Length && m + 1 < args.Length
                && int.TryParse(args[y + 1], out var year) && int.TryParse(args[m + 1], out var month)) { form.ShotsYear = year; form.ShotsMonth = month; }
            int f = System.Array.IndexOf(args, "--filter");
            if (f >= 0 && f + 1 < args.Length) form.ShotsFilter = args[f + 1];
            int im = System.Array.IndexOf(args, "--import");
            if (im >= 0 && im + 1 < args.Length) form.ShotsImport = args[im + 1];
        }
        // --conn <файл>: връзка, различна от запазената.
        int c = System.Array.IndexOf(args, "--conn");
        // This is independent of --shots and can be used on its own.
        if (c >= 0 && c + 1 < args.Length) form.ConnectionOverride = Core.Delta.DeltaConnectionInfo.Load(args[c + 1]);
        Application.Run(form);
    }
}
