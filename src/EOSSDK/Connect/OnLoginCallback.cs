using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.Login(Epic.OnlineServices.Connect.LoginOptions@,System.Object,Epic.OnlineServices.Connect.OnLoginCallback)" />
	/// </summary>
	public delegate void OnLoginCallback(LoginCallbackInfo data);

	/// <summary>
	/// Native form of the login completion. It is separate from Auth's OnLoginCallbackInternal and
	/// uses its own info type.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnLoginCallbackInternal(/* const */ IntPtr data);
}
