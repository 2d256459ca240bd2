/*
 * Installs the service as ServiceInstaller does, but treats an already-existing service as success
 * and logs a message. Any other failure is written in full to the install log and rethrown.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Melvator.AuthLite.Service.Install {
	public class NonDumbServiceInstaller : ServiceInstaller {
		public override void Install(IDictionary stateSaver) {
			try {
				try {
					base.Install(stateSaver);
				}
				catch(Win32Exception w) {
					// 1073 (0x431) == ERROR_SERVICE_EXIST
					if(w.NativeErrorCode != 1073) {
						throw;
					}
					this.Context.LogMessage("Service was already installed.");
				}
			}
			catch(Exception e) {
				this.Context.LogMessage(e.ToString());
				throw;
			}
		}
	}
}
