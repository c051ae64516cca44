/*
 * Detects the Mono runtime by checking whether the type "Mono.Runtime" can be resolved.
 */
using System;

namespace Ralnedex.Common
{
	public class CrossPlatform
	{
		public static bool IsThisMono()
		{
        	return (Type.GetType("Mono.Runtime")) != null;
        }
	}
}
