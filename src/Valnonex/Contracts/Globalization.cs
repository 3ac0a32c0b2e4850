/*
 * Describes a language by a Guid ID and a name.
 */
namespace Valnonex.Contracts.Platform.Globalization
{
	using System;

	public class LanguageInfo
	{
		public Guid ID { get; set; }
		public string Name { get; set; }
	}
}
