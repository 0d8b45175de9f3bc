/*
 * Declares the public callback for a finished player-achievements query, plus an internal delegate
 * that has the native function-pointer signature.
 */
using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Achievements
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Achievements.AchievementsInterface.QueryPlayerAchievements(Epic.OnlineServices.Achievements.QueryPlayerAchievementsOptions@,System.Object,Epic.OnlineServices.Achievements.OnQueryPlayerAchievementsCompleteCallback)" />
	/// </summary>
	public delegate void OnQueryPlayerAchievementsCompleteCallback(OnQueryPlayerAchievementsCompleteCallbackInfo data);

	/// <summary>
	/// The attribute applies Config's calling convention, Cdecl, to this delegate, whose only
	/// argument is a raw pointer to the result data.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryPlayerAchievementsCompleteCallbackInternal(/* const */ IntPtr data);
}
