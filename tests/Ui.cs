/*
 * Runs launcher tests against one long-lived Windows Forms UI thread and resets the release folder
 * before each test. Ui lazily starts that thread on first use and posts test work to it, so form
 * code and awaits continue on the same thread. The helpers poll conditions, walk control trees and
 * answer modal dialogs with a timer that ticks on the UI thread. LauncherTest deletes user data,
 * logs, saves and game data, restores the shipped settings file, and reads the form's private
 * status labels by reflection.
 */
namespace Tests;

/// <summary>
/// Runs launcher code on one Windows Forms thread for the whole test run, as the program runs it.
/// </summary>
static class Ui
{
    /// <summary>
    /// Lazy starts the thread once, on the first Run; later runs reuse its context.
    /// </summary>
    static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.SetResult(SynchronizationContext.Current!);
            Application.Run();
        }) { IsBackground = true };
        // The apartment must be set before Start, and Windows Forms needs STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The context is published before Application.Run, so posts made before the loop starts
        // wait in its queue.
        return ready.Task.Result;
    });

    public static Task Run(Func<Task> work)
    {
        var done = new TaskCompletionSource<bool>();
        // Post returns at once; done carries the work's result or exception back to the test
        // thread.
        Context.Value.Post(async _ =>
        {
            try { await work(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// Depth-first: each control comes before its children; root itself is not included.
    /// </summary>
    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(c => c.Text == text);

    public static async Task Until(Func<bool> condition, Func<string>? state = null, int seconds = 30)
    {
        // 20 checks a second, so the default waits up to 600 checks; the final check lets a late
        // success pass.
        for (var i = 0; i < seconds * 20 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition(), "Timed out waiting. " + state?.Invoke());
    }

    /// <summary>
    /// Runs answer on the next modal window of type T once it is shown.
    /// </summary>
    public static void OnDialog<T>(Action<T> answer) where T : Form
    {
        // This timer ticks on the UI thread, even while a modal dialog runs its own loop.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // LastOrDefault takes the most recently opened visible modal form.
            if (Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible && f.Modal) is not { } dialog) return;
            // Disposed before answering, so the answer runs once.
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    /// <summary>
    /// Answers the next file dialog with path, as a user typing it and choosing Open or Save.
    /// </summary>
    public static void ChooseFile(string path) => OnDialog<Form>(dialog =>
    {
        // The exact-type match skips ComboBox subclasses; Single throws unless one editable
        // drop-down is left.
        All(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        All(dialog).OfType<Button>().First(b => b.Text is "Open" or "Save").PerformClick();
    });

    public static void Answer(string button) => OnDialog<Form>(dialog => Find<Button>(dialog, button).PerformClick());
}

/// <summary>
/// Each launcher test starts from a fresh release folder: the shipped settings file, no game data,
/// no user data, no logs.
/// </summary>
public abstract class LauncherTest
{
    protected static string Ini => Path.Combine(Install.Game, "zelda3.ini");

    protected LauncherTest()
    {
        foreach (var folder in new[] { Install.Data, Path.Combine(Install.Root, "Logs"), Path.Combine(Install.Game, "saves") })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        File.Delete(Path.Combine(Install.Game, "zelda3_assets.dat"));
        File.Copy(Path.Combine(Install.Root, "shipped.ini"), Ini, true);
        Environment.SetEnvironmentVariable("Z3STANDIN_SECONDS", "1");
    }

    protected static MainForm Open()
    {
        var form = new MainForm();
        form.Show();
        return form;
    }

    protected static async Task Close(MainForm form)
    {
        form.Close();
        await Ui.Until(() => form.IsDisposed);
    }

    protected static Task Until(MainForm form, Func<bool> condition) => Ui.Until(condition, () => Status(form));

    protected static Task UntilStatus(MainForm form, string title) => Until(form, () => Status(form).StartsWith(title + ":"));

    protected static void Click(Control root, string text) => Ui.Find<Button>(root, text).PerformClick();

    /// <summary>
    /// The footer's status title and message.
    /// </summary>
    protected static string Status(MainForm form) => Field<Label>(form, "statusTitle").Text + ": " + Field<Label>(form, "status").Text;

    /// <summary>
    /// Throws if no private instance field has that name.
    /// </summary>
    internal static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;

    protected static void GameData() => File.WriteAllBytes(Path.Combine(Install.Game, "zelda3_assets.dat"), ShuffleTests.BaseFile());

    protected static int Backups() => Directory.Exists(Path.Combine(Install.Data, "SettingsBackups")) ? Directory.GetFiles(Path.Combine(Install.Data, "SettingsBackups")).Length : 0;
}
