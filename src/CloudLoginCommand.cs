/*
 * Supplies a login command's menu title and tooltip, each read from S.Get with its own numeric key
 * and an English default text.
 */
using System.Windows.Controls;
using System.Windows;
using TELTATRO.CloudKit;
using TELTATRO.AppKit;
using TELTATRO.CommonInterfacesKit;

namespace TELTATRO.CloudWpfKit
{
    public class CloudLoginCommand : Command
    {
        public override string MenuTitle
        {
            get { return S.Get(123, "Log In"); }
        }

        public override string ToolTipText
        {
            get { return S.Get(124, "Log in to Flare Online"); }
        }
    }
}
