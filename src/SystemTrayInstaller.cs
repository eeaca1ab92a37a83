/*
 * At uninstall, asks ClientServices to shut down, lets the base Installer run its own uninstall
 * steps, then writes a trace line.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Obrabex.Sdx.Common;

namespace Obrabex.SystemTray
{
 	[RunInstaller(true)]
	[ComVisible(false)]
	public class SystemTrayInstaller : Installer
	{
		public override void Uninstall(IDictionary savedState)
		{
			//Stop Client Processes
			ClientServices.ShutDown();

			base.Uninstall(savedState);

			Trace.WriteLine("Tray Uninstall Complete");
		}
	}
}
