using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Achievements
{
	/// <summary>
	/// This notification is sent to the client when a player unlocks an achievement. If there are several achievements unlocked, e.g., due to calling to <see cref="M:Epic.OnlineServices.Achievements.AchievementsInterface.UnlockAchievements(Epic.OnlineServices.Achievements.UnlockAchievementsOptions@)" />,
	/// this function is invoked once with achievements listed in the notification data.<br/>
	/// To register this event, call <see cref="M:Epic.OnlineServices.Achievements.AchievementsInterface.AddNotifyAchievementsUnlockedV2(Epic.OnlineServices.Achievements.AddNotifyAchievementsUnlockedV2Options@,System.Object,Epic.OnlineServices.Achievements.OnAchievementsUnlockedCallbackV2)" />.
	/// </summary>
	/// <param name="data">Achievements Unlocked Callback Information</param>
	public delegate void OnAchievementsUnlockedCallbackV2(OnAchievementsUnlockedCallbackV2Info data);

	/// <summary>
	/// Native form of the V2 notification. It fires once per unlock call, so the data behind the
	/// pointer lists every achievement. The pointer is const and is only read here.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnAchievementsUnlockedCallbackV2Internal(/* const */ IntPtr data);
}
