using TELTATRO.AppKit;

namespace TELTATRO.CloudWpfKit.ViewModels
{
	public partial class CloudPaneViewModel
	{
		/// <summary>
		/// Refreshes what the pane shows from the service. The flag keeps the command disabled
		/// while a refresh is running.
		/// </summary>
		private bool OnViewRefreshCommand(CommandContext cc)
		{
			if (cc.InUpdate)
			{
				cc.Enabled = this.IsLoggedIn && !this.IsRefreshingData;
				return true;
			}
			if (!this.VerifyInternetConnection())
			{ return true; }

			this.IsRefreshingData = true;
			try
			{
				this.dialogService.ShowProgressDialog(() => (this.controller as DraneMexController).Refresh(), this.progress);
			}
			finally
			{
				this.IsRefreshingData = false;
			}
			return true;
		}
	}
}
