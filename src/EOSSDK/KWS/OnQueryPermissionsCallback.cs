using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.KWS
{
	/// <summary>
	/// Function prototype definition for set of of general login permissions.
	/// </summary>
	public delegate void OnQueryPermissionsCallback(QueryPermissionsCallbackInfo data);

	/// <summary>
	/// Native form of the permissions query completion. It is marshalled with Config's convention.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryPermissionsCallbackInternal(/* const */ IntPtr data);
}
