/*
 * Declares the public callback for a finished definitions query, plus an internal delegate that
 * has the native function-pointer signature.
 */
using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Achievements
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Achievements.AchievementsInterface.QueryDefinitions(Epic.OnlineServices.Achievements.QueryDefinitionsOptions@,System.Object,Epic.OnlineServices.Achievements.OnQueryDefinitionsCompleteCallback)" />
	/// </summary>
	public delegate void OnQueryDefinitionsCompleteCallback(OnQueryDefinitionsCompleteCallbackInfo data);

	/// <summary>
	/// Native code invokes this form with Config's calling convention and passes only a pointer to
	/// the result data.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryDefinitionsCompleteCallbackInternal(/* const */ IntPtr data);
}
