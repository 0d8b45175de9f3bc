using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.KWS
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.KWS.KWSInterface.CreateUser" />
	/// </summary>
	public delegate void OnCreateUserCallback(CreateUserCallbackInfo data);

	/// <summary>
	/// Native form of the create-user completion. It is distinct from Connect's delegate of the
	/// same name.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnCreateUserCallbackInternal(/* const */ IntPtr data);
}
