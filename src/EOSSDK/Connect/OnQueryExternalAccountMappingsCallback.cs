/*
 * Declares the public callback for a finished external-account-mappings query, plus an internal
 * delegate that has the native function-pointer signature.
 */
using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.QueryExternalAccountMappings(Epic.OnlineServices.Connect.QueryExternalAccountMappingsOptions@,System.Object,Epic.OnlineServices.Connect.OnQueryExternalAccountMappingsCallback)" />
	/// </summary>
	public delegate void OnQueryExternalAccountMappingsCallback(QueryExternalAccountMappingsCallbackInfo data);

	/// <summary>
	/// Native code invokes this form with Config's calling convention and passes only a pointer to
	/// the result data.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryExternalAccountMappingsCallbackInternal(/* const */ IntPtr data);
}
