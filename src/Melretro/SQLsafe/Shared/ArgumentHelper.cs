/*
 * Guard checks that throw the standard argument exceptions, named after the caller's parameter.
 */
using System;

namespace Melretro.SQLsafe.Shared
{
	internal static class ArgumentHelper
	{
		public static void AssertNotNull(object argument, string argumentName)
		{
			if (argument == null)
			{
				throw new ArgumentNullException(argumentName);
			}
		}

		public static void AssertNotNullOrEmpty(string argument, string argumentName)
		{
			AssertNotNull(argument, argumentName);
			// Runs only after the null check, so Length is never read on null.
			if (argument.Length == 0)
			{
				throw new ArgumentException("The value must not be empty.", argumentName);
			}
		}
	}
}
