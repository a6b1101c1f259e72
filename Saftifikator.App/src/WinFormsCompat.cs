#if NETFRAMEWORK
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

/// <summary>The only member of the newer WinForms enum that the program uses.</summary>
public enum HighDpiMode
{
    PerMonitorV2,
}

/// <summary>
/// WinForms members of newer .NET that .NET Framework 4.8 lacks, with only what the program calls.
/// On Windows each has its plain effect; elsewhere (Mono) the Windows calls are left out.
/// </summary>
internal static class WinFormsCompat
{
    const int EM_SETCUEBANNER = 0x1501;
    static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    extension(TextBox box)
    {
        /// <summary>The grey cue text of an empty box (EM_SETCUEBANNER once the box has its window).</summary>
        public string PlaceholderText
        {
            set
            {
                if (OnWindows) box.HandleCreated += (_, _) => SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, value);
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The 4.8 dialog shows its Description inside the window; there is no title to put it in.</summary>
        public bool UseDescriptionForTitle
        {
            set { }
        }
    }

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => OnWindows && SetProcessDPIAware();

        /// <summary>The font every control takes unless it sets its own (Control.DefaultFont of .NET Framework).</summary>
        public static void SetDefaultFont(Font font) =>
            typeof(Control).GetField("defaultFont", Reflection.BindingFlags.NonPublic | Reflection.BindingFlags.Static)?.SetValue(null, font);
    }
}
#endif
