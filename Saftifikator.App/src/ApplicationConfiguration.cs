/// <summary>
/// Sets the process-wide Windows Forms defaults (visual styles, GDI+ text rendering off,
/// per-monitor DPI awareness and a 9.75-point Segoe UI default font), which must run before the
/// first window is created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
        System.Windows.Forms.Application.SetDefaultFont(new System.Drawing.Font(new System.Drawing.FontFamily("Segoe UI"), 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point));
    }
}
