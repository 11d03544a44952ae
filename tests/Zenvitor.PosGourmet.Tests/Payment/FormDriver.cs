using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Payment;

/// <summary>
/// Runs a POS screen on a UI thread of its own (STA, as the POS runs) and answers the modal dialogs it opens there,
/// as the operator would: each message box is recorded and answered with its default (SIM / OK) or the answer set,
/// each other dialog is handed to the step given for its type.
/// </summary>
internal sealed class FormDriver
{
    /// <summary>
    /// Keyed by the dialog's exact type. A second On for the same type replaces the first.
    /// </summary>
    private readonly Dictionary<Type, Action<Form>> _steps = new();
    /// <summary>
    /// Each dialog is answered once, even though the timer keeps ticking.
    /// </summary>
    private readonly HashSet<Form> _seen = new();
    private Exception? _failure;
    /// <summary>
    /// The dialog with no step, and when it was first seen.
    /// </summary>
    private (Form Form, DateTime Since)? _unexpected;

    public List<string> Messages { get; } = new();

    /// <summary>How a yes/no message box is answered, from its text (SIM unless set).</summary>
    public Func<string, DialogResult> Answer { get; set; } = _ => DialogResult.Yes;

    public FormDriver On<T>(Action<T> step) where T : Form
    {
        _steps[typeof(T)] = form => step((T)form);
        return this;
    }

    public static void Run(Action<FormDriver> body)
    {
        var driver = new FormDriver();
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiThread.Post(() =>
        {
            // A WinForms timer on the UI thread still ticks inside a modal dialog's loop, so it
            // answers the dialogs that body's calls block on.
            using var timer = new System.Windows.Forms.Timer { Interval = 40 };
            timer.Tick += (_, _) => driver.AnswerDialogs();
            timer.Start();
            try { body(driver); }
            catch (Exception exception) { error = exception; }
            timer.Stop();
            // A step's failure wins over the body's error, which often only follows from it.
            error = driver._failure ?? error;
            // Only forms owned by this thread are disposed here.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(x => !x.InvokeRequired).ToList()) form.Dispose();
            done.Set();
        });
        if (!done.Wait(TimeSpan.FromMinutes(2)))
            throw new TimeoutException("The screen did not finish within 2 minutes; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(x => x.GetType().Name))
                + "; messages: " + string.Join(" / ", driver.Messages));
        // Rethrows on the test thread with the original stack.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Lets the screen run (async work, timers, dialogs) until the condition holds.</summary>
    public void Until(Func<bool> done, string what, int seconds = 20)
    {
        // DoEvents lets async continuations, timers and the dialog timer run while waiting.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(10))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Still waiting for: " + what + Environment.NewLine + string.Join(Environment.NewLine, Messages));
            Application.DoEvents();
        }
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        => All(root).OfType<T>().FirstOrDefault(match) ?? throw new InvalidOperationException($"No {typeof(T).Name} found in {root.Text}.");

    /// <summary>Clicks the button whose text is given, as a touch on it would.</summary>
    public static void Click(Control root, string text) => Find<Button>(root, x => x.Text == text && x.Visible).PerformClick();

    /// <summary>Ticks a grid's check box as a touch on it would (the cell's own content click), or types into a cell.</summary>
    public static void Tick(DataGridView grid, int row) => ContentClick.Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row) });

    public static void Type(DataGridView grid, string column, int row, string text)
    {
        grid.CurrentCell = grid.Rows[row].Cells[column];
        grid.BeginEdit(true);
        grid.EditingControl.Text = text;
    }

    /// <summary>
    /// OnCellContentClick is protected, so it is called through reflection.
    /// </summary>
    private static readonly System.Reflection.MethodInfo ContentClick = typeof(DataGridView).GetMethod("OnCellContentClick",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    /// <summary>
    /// Depth first, every descendant, not only direct children.
    /// </summary>
    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    private void AnswerDialogs()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
        {
            // Skips forms of other threads, hidden and non-modal forms, and dialogs already
            // answered.
            if (form.InvokeRequired || !form.Visible || !form.Modal || _seen.Contains(form)) continue;
            if (form is PosMessageBox)
            {
                _seen.Add(form);
                var message = string.Join(Environment.NewLine, All(form).OfType<Label>().Select(x => x.Text).Where(x => x != form.Text));
                Messages.Add(message);
                // A message box whose Cancel returns No asks yes/no and gets Answer. Every other
                // box gets OK.
                form.DialogResult = form.CancelButton is Button { DialogResult: DialogResult.No } ? Answer(message) : DialogResult.OK;
            }
            else if (!_steps.ContainsKey(form.GetType()))
            {
                // A dialog with no step is given 15 seconds, then recorded as the failure and
                // closed.
                if (_unexpected?.Form != form) _unexpected = (form, DateTime.UtcNow);
                else if (DateTime.UtcNow - _unexpected.Value.Since > TimeSpan.FromSeconds(15))
                {
                    _failure ??= new InvalidOperationException($"Nothing answers the dialog {form.GetType().Name} ({form.Text}).");
                    form.Close();
                }
            }
            else if (_steps.TryGetValue(form.GetType(), out var step) && !Waiting(form))
            {
                _seen.Add(form);
                form.BeginInvoke(new Action(() => // outside the timer: Mono does not tick a timer again while its handler runs
                {
                    if (Waiting(form)) { _seen.Remove(form); return; } // the dialog is still at work (loading on Shown): next tick
                    Theme.Apply(form); // as the POS styles every open form once idle (Theme.PrepareApplication), before the operator acts
                    try { step(form); }
                    catch (Exception exception) { _failure ??= exception; form.Close(); } // left unhandled, it would stop the screen
                }));
            }
        }
    }

    /// <summary>Whether the dialog is at work behind a wait overlay it opened (one opened after it).</summary>
    private static bool Waiting(Form dialog) => Application.OpenForms.Cast<Form>().SkipWhile(x => x != dialog).OfType<PosWaitOverlay>().Any();
}
