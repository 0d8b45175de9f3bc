/*
 * Declares the public callback for a finished product-user-ID-mappings query, plus an internal
 * delegate that has the native function-pointer signature.
 */
using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.QueryProductUserIdMappings(Epic.OnlineServices.Connect.QueryProductUserIdMappingsOptions@,System.Object,Epic.OnlineServices.Connect.OnQueryProductUserIdMappingsCallback)" />
	/// </summary>
	public delegate void OnQueryProductUserIdMappingsCallback(QueryProductUserIdMappingsCallbackInfo data);

	/// <summary>
	/// Native code invokes this form with Config's calling convention and passes only a pointer to
	/// the result data.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryProductUserIdMappingsCallbackInternal(/* const */ IntPtr data);
}
