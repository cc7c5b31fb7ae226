/*
 * Empty shared base of the import view models, adding no members.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit.ViewModels
{
    public class ImportProjectBaseViewModel : PropertyChangedBase
    {
    }
}
