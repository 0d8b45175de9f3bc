/*
 * Holds the native library name and the calling convention that interop declarations share.
 */
namespace Epic.OnlineServices
{
	public static class Config
	{
		public const string LibraryName = "EOSSDK-Win64-Shipping";

		public const System.Runtime.InteropServices.CallingConvention LibraryCallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl;
	}
}
