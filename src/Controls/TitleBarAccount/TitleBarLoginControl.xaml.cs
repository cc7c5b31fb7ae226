/*
 * Places the title bar login control in the command responder chain. It resolves its view model
 * from the shared container and forwards command handling and update queries to it. Commands it
 * does not handle move on to the responder found from its parent.
 */
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.WpfKit.Extensions;
using System;
using System.Threading.Tasks;

namespace TELTATRO.CloudWpfKit.Controls.TitleBarAccount;

public partial class TitleBarLoginControl : IResponderAsync, IResponder, IResponderController, IResponderControllerAsync
{
    public TitleBarLoginControl()
    {
        InitializeComponent();

        DataContext = TorbeTraContainer.Shared.Resolve<TitleBarLoginControlViewModel>();
    }

    public IResponder GetFirstResponder()
    {
        return this;
    }

    public IResponder GetNextResponder()
    {
        return CommandRouter.FindResponder(Parent);
    }

    public bool OnCommand(CommandContext cc)
    {
        // This returns false when the DataContext does not implement IResponderController or does
        // not handle the command.
        return (DataContext as IResponderController)?.OnCommand(cc) == true;
    }

    public async Task<bool> OnCommandAsync(CommandContext cc)
    {
        return DataContext is IResponderControllerAsync vm && await vm.OnCommandAsync(cc);
    }

    public bool OnUpdateCommand(CommandContext cc)
    {
        // Update queries are cast to the async interface and return false when the DataContext
        // does not implement it.
        return (DataContext as IResponderControllerAsync)?.OnUpdateCommand(cc) == true;
    }

    public void UpdateUI()
    {
    }
}
