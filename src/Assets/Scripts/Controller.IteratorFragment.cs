/*
 * Both Current properties of the nested enumerator return the same alp field, and Reset always
 * throws, so iterating again needs a new enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

public partial class Controller : ActiveComponent
{
	private sealed partial class dj : IEnumerator<object>, IEnumerator, IDisposable
	{
		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return this.alp;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return this.alp;
			}
		}
	}
}
