using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.KWS
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.KWS.KWSInterface.QueryAgeGate" />
	/// </summary>
	public delegate void OnQueryAgeGateCallback(QueryAgeGateCallbackInfo data);

	/// <summary>
	/// Native form of the age gate query completion. The data arrives as a const pointer.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryAgeGateCallbackInternal(/* const */ IntPtr data);
}
