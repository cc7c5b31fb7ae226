/*
 * Opens the app's dialogs from the shared container. Each dialog is given an owner window and, for
 * the login and progress dialogs, centered on that owner. The dialog is then shown modally, and
 * its outcome is returned. The login dialog's result carries the CloudLoginResult that its view
 * model collected before closing.
 */
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.Models;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit.Dialogs;
using TELTATRO.WpfKit.Extensions;
using TELTATRO.WpfKit.ViewModels;
using System;
using System.Threading.Tasks;

namespace TELTATRO.CloudWpfKit.Controls.TitleBarAccount;

public class DialogService : IDialogService
{
    public T GetDialog<T>() => TorbeTraContainer.Shared.Resolve<T>();

    public DialogResponse<CloudLoginResult> ShowLoginDialog()
    {
        CentralLoginDialog dialog = TorbeTraContainer.Shared.Resolve<CentralLoginDialog>();
        dialog.SetOwner();
        dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        dialog.Title = S.Get(142, "Flare Online Login");
        dialog.Focusable = true;

        // LoginResult is read only after ShowDialog returns, and it is null if the dialog closed
        // without a login message.
        return new DialogResponse<CloudLoginResult>(dialog.ShowDialog(), dialog.ViewModel.LoginResult);
    }

    public void ShowProgressDialog(Func<Task> task, string titleText)
    {
        var threadProgressDialog = TorbeTraContainer.Shared.Resolve<ThreadProgressDialog>();
        // If the resolved dialog's DataContext is not a ThreadProgressViewModel, nothing is shown
        // and the task is not run.
        if (threadProgressDialog.DataContext is not ThreadProgressViewModel threadProgressViewModel) return;
        threadProgressViewModel.TitleText = titleText;
        threadProgressViewModel.TaskToRun = task;
        threadProgressDialog.SetOwner();
        threadProgressDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        threadProgressDialog.Focusable = true;
        _ = threadProgressDialog.ShowDialog();
    }
    public DialogResponse ShowWpfDialog<T>(T dialog)
    {
        // Anything that is not a WpfDialog gets null instead of a response. Unlike the other
        // methods, the owner here is the application's main window.
        if (dialog is not WpfKit.WpfDialog wpfDialog) return null;
        wpfDialog.Owner = System.Windows.Application.Current.MainWindow;
        return new DialogResponse(wpfDialog.ShowDialog());
    }
}
