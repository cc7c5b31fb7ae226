/*
 * Drives the title-bar account control through a login command and responder handlers for the
 * logout and open-portal commands. The login command either opens the provider's login dialog or
 * toggles the account popup. Login state is mirrored from DraneMexModel.User through its
 * UserChanged event, which sets IsLoggedIn and the tooltip. The command handlers read IsLoggedIn
 * to enable themselves. Logout runs asynchronously through the provider, and opening the portal
 * starts the selected server subdomain's Portal address with Process.Start.
 */
using TELTATRO.AppKit;
using TELTATRO.CloudApiKit.Interfaces;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CoreKit;
using TELTATRO.RibbonKit;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TELTATRO.CloudWpfKit.Controls.TitleBarAccount
{
   public class TitleBarLoginControlViewModel : ViewModelBase, IResponderControllerAsync
   {
      readonly IDraneMexProvider draneMexController;
      bool isLoggedIn;
      bool isPopUpOpen;
      bool popupStaysOpen;
      string toolTipText;

      public static string LogOutButtonText { get; } = S.Get(143, "Log Out");
      public static string OpenCentralPaneButtonText { get; } = S.Get(144, "Open Flare Online Pane");
      public static string LaunchCentralPortalText { get; } = S.Get(145, "Launch Flare Online Portal");

      public DraneMexModel DraneMexModel { get; }
      public ICommand LoginCommand { get; }

      public string LoginLabelText { get; } = S.Get(146, "Log In");
      public string LoginToolTipText { get; } = S.Get(147, "Log in to Flare Online");
      public string LoggedInToolTipText { get; } = S.Get(148, "Logged in to Flare Online");

      public TitleBarLoginControlViewModel(DraneMexModel draneMexModel, IDraneMexProvider draneMexController)
      {
         DraneMexModel = draneMexModel;
         this.draneMexController = draneMexController;
         LoginCommand = new DelegateCommand(OnLogin);
         ToolTipText = LoginToolTipText;
         DraneMexModel.UserChanged += OnUserChanged;
         // Runs the handler once so IsLoggedIn and the tooltip match a user already set before the
         // subscription; the sender and arguments are unused.
         OnUserChanged(null, null);
      }

      public bool IsLoggedIn { get => isLoggedIn; private set => SetProperty(ref isLoggedIn, value); }
      public bool IsPopUpOpen { get => isPopUpOpen; set => SetProperty(ref isPopUpOpen, value); }
      public bool PopupStaysOpen { get => popupStaysOpen; set => SetProperty(ref popupStaysOpen, value); }
      public string ToolTipText { get => toolTipText; set => SetProperty(ref toolTipText, value); }

      void OnLogin()
      {
         // Asks the provider, not the cached IsLoggedIn, whether a session exists; if so the popup
         // toggles, otherwise the provider shows its login dialog.
         if (draneMexController.IsLoggedIn)
            TogglePopup();
         else
            draneMexController.ShowLoginDialog();
      }

      void OnUserChanged(object c, EventArgs __)
      {
         // A null user means logged out, and the tooltip text follows the new state.
         IsLoggedIn = DraneMexModel.User != null;
         ToolTipText = IsLoggedIn ? LoggedInToolTipText : LoginToolTipText;
      }

      void TogglePopup()
      {
         IsPopUpOpen = !IsPopUpOpen;
      }

      /// <summary>
      /// Only CloudLogoutCommand is updated here; any other command gets false.
      /// </summary>
      public bool OnUpdateCommand(CommandContext cc)
      {
         if (cc.Command is CloudLogoutCommand cloudLogoutCommand)
            return OnUpdateCloudLogoutCommand(cc);

         return false;
      }

      public async Task<bool> OnCommandAsync(CommandContext cc)
      {
         if (cc.Command is CloudLogoutCommand cloudLogoutCommand)
            return await OnCloudLogoutCommandAsync(cc);

         return false;
      }

      public bool OnCommand(CommandContext cc)
      {
         if (cc.Command is CloudOpenPortalCommand cloudOpenPortalCommand)
            return OnCloudOpenPortalCommand(cc);

         return false;
      }

      bool OnUpdateCloudLogoutCommand(CommandContext cc)
      {
         cc.Enabled = IsLoggedIn;
         return true;
      }

      async Task<bool> OnCloudLogoutCommandAsync(CommandContext cc)
      {
         await draneMexController.LogoutAsync();
         return true;
      }

      bool OnCloudOpenPortalCommand(CommandContext cc)
      {
         // The open-portal command is updated through OnCommand: in the update pass it only sets
         // Enabled from IsLoggedIn and opens nothing.
         if (cc.InUpdate)
         {
            cc.Enabled = IsLoggedIn;
            return true;
         }
         Process.Start(DraneMexModel.SelectedServerSubdomain.Portal);
         return true;
      }
   }
}
