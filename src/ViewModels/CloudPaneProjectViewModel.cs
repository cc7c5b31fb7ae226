/*
 * Exposes the shared model and a fixed hint text to a cloud pane that lists project actions.
 */
using System.Linq;
using TELTATRO.CloudApiKit.ViewModels;
using TELTATRO.CloudApiKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit.ViewModels
{
    public class CloudPaneProjectViewModel : ViewModelBase
    {
        public CloudPaneProjectViewModel(DraneMexModel draneMexModel)
        {
            DraneMexModel = draneMexModel;
        }

        /// <summary>
        /// Set once at construction and not recomputed on each read.
        /// </summary>
        public string AlertMessage { get; } = S.Get("/CloudWpfKit/CloudPaneProject/AlertMessage@Alert", "Use the icons above to interact with Flare Online (e.g., upload the open Flare project, import a project from Flare Online, upload file changes, open Flare Online in your browser).");

        public DraneMexModel DraneMexModel { get; }
    }
}
