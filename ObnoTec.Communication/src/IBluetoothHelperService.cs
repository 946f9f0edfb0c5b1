/*
 * WCF service contract whose single operation enables or disables a device instance.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;


namespace ObnoTec.Communication
{
	[ServiceContract]
	interface IBluetoothHelperService
	{
		[OperationContract]
		string SetDeviceEnabled(Guid classGuid, string instanceId, bool enable);
	}
}
