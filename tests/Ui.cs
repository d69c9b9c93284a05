using System.Reflection;

namespace CalroFen.Tests;

/// <summary>
/// Runs form code on a thread of its own, where WinForms installs its synchronization context so
/// that the forms' awaits come back to the UI thread as they do in the program.
/// </summary>
public static class Ui
{
    public static void Run(Action body)
    {
        Exception? error = null;
        var t = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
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
