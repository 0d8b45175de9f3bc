using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Achievements
{
	/// <summary>
	/// This notification is sent to the client when a player unlocks an achievement. If there are several achievements unlocked, e.g., due to calling to UnlockAchievements,
	/// this function is invoked for each of them.<br/>
	/// To register this event, call <see cref="M:Epic.OnlineServices.Achievements.AchievementsInterface.AddNotifyAchievementsUnlocked" />.
	/// </summary>
	public delegate void OnAchievementsUnlockedCallback(OnAchievementsUnlockedCallbackInfo data);

	/// <summary>
	/// Native form of the callback. Its calling convention comes from Config, so every callback
	/// delegate changes together if the library's convention changes.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnAchievementsUnlockedCallbackInternal(/* const */ IntPtr data);
}
