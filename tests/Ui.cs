using System.Reflection;

namespace CalroFen.Tests;

/// <summary>
/// Runs form code on one UI thread for the whole test run, as in the program: Mono's WinForms
/// sends the forms' await continuations through the first thread that made a control.
/// </summary>
public static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    static Ui()
    {
        var t = new Thread(() => { foreach (var a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) throw new Exception(error.Message, error);
    }

    /// <summary>Pumps messages until the condition holds; fails after the time-out.</summary>
    public static void Until(Func<bool> done, int ms = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static Control Find(Control root, string text) => All(root).First(c => c.Text == text);

    /// <summary>A click as the mouse gives it: the control's Click event.</summary>
    public static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });
}
