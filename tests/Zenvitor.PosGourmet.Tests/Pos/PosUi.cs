using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Pos;

/// <summary>
/// Drives the POS's own forms as an operator would, on a UI thread of their own: buttons are clicked, table and
/// product tiles are touched (the mouse-down/up the tiles listen to), and each modal dialog the forms open is answered
/// from a timer that runs inside the dialog's loop: by the answer queued for its type, message boxes by their
/// affirmative button. Every message box shown is kept in <see cref="Messages"/>.
/// </summary>
internal sealed class PosUi
{
    /// <summary>The POS tests run one at a time, after the others: one UI thread, and the station settings folder set for them.</summary>
    public const string Collection = "POS UI";
    public const string SettingsRoot = "ZENVITOR_POS_SETTINGS_ROOT";

    /// <summary>
    /// A dialog is answered no sooner than its second tick, about 40 to 80 ms after it shows.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 40 };
    private readonly List<(Type Type, Action<Form> Answer)> _answers = new();
    /// <summary>
    /// Closing takes more ticks; without this a closing dialog would be answered twice.
    /// </summary>
    private readonly HashSet<Form> _answered = new();
    private readonly HashSet<Form> _seen = new();
    private Exception? _answerFailure;

    private PosUi() => _timer.Tick += (_, _) => AnswerModals();

    public List<string> Messages { get; } = new();

    public static void Run(Action<PosUi> script)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiThread.Post(() =>
        {
            var ui = new PosUi();
            try
            {
                ui._timer.Start();
                script(ui);
                // A last pass of the queue, so an answer failing at the very end still fails the
                // test.
                ui.Pump(0);
            }
            catch (Exception exception) { failure = exception; }
            finally
            {
                ui._timer.Dispose();
                // Snapshot, since disposing removes forms from OpenForms; the next script starts
                // with no forms open.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                done.Set();
            }
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(90)),
            "The POS script did not finish; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(x => x.GetType().Name + (x.Modal ? "(modal)" : ""))));
        // Rethrown with its original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>The next modal dialog of this type gets this answer (it must close the dialog).</summary>
    public void Answer<T>(Action<T> answer) where T : Form => _answers.Add((typeof(T), form => answer((T)form)));

    public void Show(Form form, Func<bool>? ready = null)
    {
        form.Show();
        // A visible wait overlay means loading is still going on; the pause afterwards lets queued
        // work settle.
        Until(() => form.Visible && (ready?.Invoke() ?? true) && !Application.OpenForms.OfType<PosWaitOverlay>().Any(x => x.Visible));
        Pump(300);
    }

    public void Click(Control root, string text)
    {
        var buttons = All(root).OfType<Button>().Where(x => x.Visible).ToList();
        // An exact text wins over a prefix match; the error lists every visible button.
        var button = buttons.FirstOrDefault(x => x.Text == text) ?? buttons.FirstOrDefault(x => x.Text.StartsWith(text))
            ?? throw new InvalidOperationException($"No button «{text}» in {root.Text}: " + string.Join(" | ", buttons.Select(x => x.Text)));
        // PerformClick does nothing on a disabled button, so the test would otherwise go on
        // silently.
        Assert.True(button.Enabled, $"«{text}» is disabled.");
        button.PerformClick();
        Pump();
    }

    /// <summary>A touch on a tile (table card, product card, family filter): the press and release it listens to.</summary>
    public void Touch(Control tile)
    {
        // Any point will do; the tiles react to the press and release, not to where they happen.
        var at = tile.PointToClient(Control.MousePosition);
        var args = new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0);
        Raise(tile, "OnMouseDown", args);
        Raise(tile, "OnMouseUp", args);
        Pump();
    }

    public void Key(Control control, Keys key)
    {
        Raise(control, "OnKeyDown", new KeyEventArgs(key));
        Pump();
    }

    public static Control Tile(Control root, string name, int id) => Find<Control>(root, x => x.Name == name && Equals(x.Tag, id));

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All(root).OfType<T>().FirstOrDefault(match) ?? throw new InvalidOperationException($"No {typeof(T).Name} found in {root.Text}.");

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    public static string Texts(Control root) => string.Join("\n", All(root).OfType<Label>().Where(x => x.Visible).Select(x => x.Text));

    public void Pump(int milliseconds = 100)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.UtcNow < end);
        // Cleared before throwing, so each failure is thrown once.
        if (_answerFailure is { } failure) { _answerFailure = null; throw new InvalidOperationException("A dialog's answer failed: " + failure.Message, failure); }
    }

    public void Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The time limit is checked only while the condition is false; a condition already met
            // returns without pumping.
            Assert.True(DateTime.UtcNow < end, "The POS did not reach the expected state. Messages: " + string.Join(" | ", Messages));
            Pump(20);
        }
    }

    /// <summary>
    /// The protected On… overload is looked up by the exact type of args.
    /// </summary>
    private static void Raise(Control control, string method, EventArgs args) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null)!
            .Invoke(control, new object[] { args });

    private void AnswerModals()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible && !_answered.Contains(x)).ToList())
        {
            // Snapshot, because setting DialogResult closes forms and changes OpenForms while it
            // is being walked.
            if (_seen.Add(form)) continue; // answered from the next tick on, once the dialog has shown (its Shown handlers ran)
            // Answers are used first-queued first among those whose type matches; a dialog
            // deriving from the queued type also matches.
            var index = _answers.FindIndex(x => x.Type.IsInstanceOfType(form));
            // Any other dialog stays open and unmarked, so an answer queued later still reaches
            // it.
            if (index < 0 && form is not PosMessageBox) continue;
            _answered.Add(form);
            if (form is PosMessageBox)
                Messages.Add(Texts(form));
            if (index >= 0)
            {
                var answer = _answers[index].Answer;
                _answers.RemoveAt(index);
                form.BeginInvoke(new Action(() => // outside the tick: Mono's timer does not tick inside its own tick
                {
                    try { answer(form); }
                    catch (Exception exception) { _answerFailure ??= exception; form.DialogResult = DialogResult.Cancel; }
                }));
            }
            else
                form.DialogResult = All(form).OfType<Button>().Any(x => x.Text == "SIM") ? DialogResult.Yes : DialogResult.OK;
        }
    }
}

[CollectionDefinition(PosUi.Collection, DisableParallelization = true)]
public sealed class PosUiCollection
{
}
