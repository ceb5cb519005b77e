/*
 * Starts the launcher's main window and turns any exception escaping startup or the message loop
 * into an error message box instead of a crash.
 */
namespace ZeldaCompanion;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for dialogs and clipboard access.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        try { System.Windows.Forms.Application.Run(new MainForm("http://127.0.0.1:24816")); }
        catch (Exception exception)
        {
            System.Windows.Forms.MessageBox.Show("The launcher could not start. Extract the whole ZIP to a writable folder and try again.\n\n" + exception.Message,
                "Zelda Companion — startup problem", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
}
