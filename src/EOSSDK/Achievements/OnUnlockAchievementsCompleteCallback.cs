using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Achievements
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Achievements.AchievementsInterface.UnlockAchievements" />
	/// </summary>
	public delegate void OnUnlockAchievementsCompleteCallback(OnUnlockAchievementsCompleteCallbackInfo data);

	/// <summary>
	/// Native form of the unlock completion. A mismatched calling convention would leave the stack
	/// unbalanced when the native caller returns.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnUnlockAchievementsCompleteCallbackInternal(/* const */ IntPtr data);
}
