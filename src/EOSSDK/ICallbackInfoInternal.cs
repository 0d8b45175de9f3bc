/*
 * Internal counterpart that exposes the client data only as a raw address.
 */
using System;

namespace Epic.OnlineServices
{
	internal interface ICallbackInfoInternal
	{
		IntPtr ClientDataAddress { get; }
	}
}
