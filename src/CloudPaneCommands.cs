/*
 * Gives the cloud pane's commands static, named access points. Each getter asks Singleton.FromType
 * for its command class on every read and keeps no reference of its own, so adding a command means
 * adding a class and one more property of the same shape.
 */
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit
{
	public static class CloudPaneCommands
	{
		public static Command Login
		{
			get
			{
				return Singleton.FromType<CloudLoginCommand>();
			}
		}

		public static Command Logout
		{
			get
			{
				return Singleton.FromType<CloudLogoutCommand>();
			}
		}

		public static Command BindProject
		{
			get
			{
				return Singleton.FromType<CloudBindProjectCommand>();
			}
		}

		public static Command UnbindProject
		{
			get
			{
				return Singleton.FromType<CloudUnbindProjectCommand>();
			}
		}

		public static Command ImportProject
		{
			get
			{
				return Singleton.FromType<CloudImportProjectCommand>();
			}
		}

		public static Command PushProject
		{
			get
			{
				return Singleton.FromType<CloudPushProjectCommand>();
			}
		}

		public static Command OpenPortal
		{
			get
			{
				return Singleton.FromType<CloudOpenPortalCommand>();
			}
		}
	}
}
