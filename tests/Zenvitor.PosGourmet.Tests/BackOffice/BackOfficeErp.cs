using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.Tests.Pos;

namespace Zenvitor.PosGourmet.Tests.BackOffice;

/// <summary>
/// What the back office screens get after ADMIN's login against the ERP: the sample company's database (tests/…/Erp)
/// as a company of its own, so that its POS settings in Mono's registry are no one else's (removed afterwards),
/// and the POS's local state on an empty file.
/// </summary>
internal sealed class BackOfficeErp : IDisposable
{
    /// <summary>
    /// Dispose deletes this company's whole registry tree, so no other fixture on the same registry
    /// may use this id.
    /// </summary>
    public const int CompanyId = 991_010;

    public BackOfficeErp()
    {
        // Erp's initializer runs before this body, so the sample database already exists here.
        Erp.Configuration.CompanyId = CompanyId;
        Service = new PosService(new JsonPosRepository(Erp.File("pos.json"), seedDemoData: false));
    }

    public ErpDatabase Erp { get; } = new(sampleCompany: true);
    public ZenvitorErpConfiguration Configuration => Erp.Configuration;
    public ErpUserSession Admin { get; } = ErpDatabase.User(1, 3, 1, "Administração");
    public PosService Service { get; }

    public void Dispose()
    {
        // A test that saved no settings leaves no key, and Dispose must not throw then.
        Registry.CurrentUser.DeleteSubKeyTree($@"Software\VB and VBA Program Settings\ZenvitorERP - {CompanyId}", throwOnMissingSubKey: false);
        Erp.Dispose();
    }

    /// <summary>
    /// Answers the next dialog of this type once it is ready (under Mono a dialog is visible before its Shown work is
    /// done), as the operator waits for it; what fails in the answer closes the dialog and is thrown by the returned check.
    /// </summary>
    public static Action AnswerWhenReady<T>(PosUi ui, Func<T, bool> ready, Action<T> answer) where T : Form
    {
        Exception? failure = null;
        var answered = false;
        ui.Answer<T>(dialog =>
        {
            // A WinForms timer ticks on the UI thread, so ready and answer run there while the
            // modal dialog's loop pumps.
            var poll = new System.Windows.Forms.Timer { Interval = 50 };
            var until = DateTime.UtcNow.AddSeconds(20);
            poll.Tick += (_, _) =>
            {
                // After 20 s the answer runs even if the dialog is not ready, so a stuck dialog
                // fails in the answer instead of hanging the test.
                if (!ready(dialog) && DateTime.UtcNow < until) return;
                poll.Dispose();
                try { answer(dialog); }
                catch (Exception exception) { failure = exception; dialog.Close(); }
                answered = true;
            };
            poll.Start();
        });
        return () =>
        {
            // Rethrown with its original stack trace.
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            Assert.True(answered, typeof(T).Name + " was not opened.");
        };
    }

    /// <summary>What the operator's touch raises on a control (a grid's double click, a click on a drawing).</summary>
    public static void Raise(Control control, string method, EventArgs args)
    {
        // DeclaredOnly finds only the type's own methods, so the walk climbs to the base that
        // declares the handler. The parameter type must match the runtime type of args exactly.
        for (var type = control.GetType(); type is not null; type = type.BaseType)
            if (type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { args.GetType() }, null) is { } handler)
            {
                handler.Invoke(control, new object[] { args });
                return;
            }
        throw new MissingMethodException(control.GetType().Name, method);
    }
}
