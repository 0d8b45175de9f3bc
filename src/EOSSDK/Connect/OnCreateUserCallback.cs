using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.CreateUser" />
	/// </summary>
	public delegate void OnCreateUserCallback(CreateUserCallbackInfo data);

	/// <summary>
	/// Native form of the create-user completion. It is marshalled with Config's calling
	/// convention.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnCreateUserCallbackInternal(/* const */ IntPtr data);
}
