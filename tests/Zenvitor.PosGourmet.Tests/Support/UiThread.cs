using System.Collections.Concurrent;
using System.Globalization;

// The screen tests share one UI thread and the process-wide settings they point at a temp folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvitor.PosGourmet.Tests.Support;

/// <summary>
/// One UI thread for every screen test. Mono's WinForms posts the continuations of async handlers to the first thread
/// that created a control, so every screen runs on this one STA thread, in the POS's number format (Program.cs).
/// </summary>
internal static class UiThread
{
    /// <summary>
    /// The thread starts on the first use of this class and never ends; being a background thread,
    /// it does not keep the process alive.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = Start();

    public static void Post(Action screen) => Work.Add(screen);

    private static BlockingCollection<Action> Start()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("pt-PT");
            // Screens run one after another, in the order they were posted.
            foreach (var screen in work.GetConsumingEnumerable()) screen();
        }) { IsBackground = true, Name = "POS UI (tests)" };
        // Must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
}
