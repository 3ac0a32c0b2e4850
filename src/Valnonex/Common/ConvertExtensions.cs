/*
 * Exposes Guid parsing of any object as an extension method, delegating to ConvertHelper with
 * Guid.Empty.
 */
namespace Valnonex.Common
{
	using System;

	using talnerex.SPS.Utility;

	public static class ConvertExtensions
	{
		public static Guid ParseGuid(this object value)
		{
			return ConvertHelper.ParseGuid(value, Guid.Empty);
		}
	}
}
