// Stand-in for the talnerex.SPS platform: settings, signed-in user, utilities, logging and global configuration.
namespace talnerex.SPS.Config
{
	using System;
	using System.Configuration;

	/// <summary>
	/// Settings from the host program's appSettings, read from its configuration file itself, since System.Web
	/// (under Mono) points ConfigurationManager.AppSettings at a web.config once a web context exists.
	/// </summary>
	public class Provider
	{
		private readonly KeyValueConfigurationCollection _settings = ConfigurationManager.OpenMappedExeConfiguration(
			new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile },
			ConfigurationUserLevel.None).AppSettings.Settings;

		public static Provider Instance { get; } = new Provider();

		public static Provider Settings => Instance;

		public string this[string key] => _settings[key]?.Value;

		public int GetInt(string key, int defaultValue) => int.TryParse(this[key], out var value) ? value : defaultValue;

		public bool GetBoolean(string key, bool defaultValue) => bool.TryParse(this[key], out var value) ? value : defaultValue;
	}
}

namespace talnerex.SPS.Security
{
	using System;

	public class SpsIdentity
	{
		public SpsIdentity(string name, Guid userObjectId, Guid userFragmentId)
		{
			Name = name;
			UserObjectID = userObjectId;
			UserFragmentID = userFragmentId;
		}

		public string Name { get; }
		public Guid UserObjectID { get; }
		public Guid UserFragmentID { get; }
	}

	/// <summary>
	/// The signed-in user; the host program sets <see cref="Current"/>.
	/// </summary>
	public class SpsPrincipal
	{
		public SpsPrincipal(SpsIdentity identity)
		{
			Identity = identity;
		}

		public static SpsPrincipal Current { get; set; }

		public SpsIdentity Identity { get; }
	}

	/// <summary>
	/// Scope in which business logic reads and writes beyond the user's rights. The stand-in has no row security, so there is nothing to lift.
	/// </summary>
	public sealed class SpsBizLogicSecurityContext : IDisposable
	{
		public void Dispose()
		{
		}
	}
}

namespace talnerex.SPS.Contracts.Alerting
{
	public enum MailContentType
	{
		Default = 0,
		HTML = 1
	}
}

namespace talnerex.SPS.Instrumentation
{
	public interface ILogger
	{
	}

	public static class LoggerManager
	{
		public static ILogger GetLog() => new TraceLogger();

		private class TraceLogger : ILogger
		{
		}
	}
}

namespace talnerex.SPS.Utility
{
	using System;
	using System.IO;
	using System.IO.Compression;
	using System.Net;
	using System.Text;
	using System.Text.RegularExpressions;

	public static class ConvertHelper
	{
		public static Guid ParseGuid(this object value, Guid defaultValue = default(Guid)) =>
			value is Guid guid ? guid : Guid.TryParse(Convert.ToString(value), out guid) ? guid : defaultValue;

		public static int ParseInt(this object value, int defaultValue = 0) =>
			value is int number ? number : int.TryParse(Convert.ToString(value), out number) ? number : defaultValue;

		public static string ParseString(this object value, string defaultValue) =>
			value == null || value is DBNull ? defaultValue : value.ToString();

		public static bool ParseBool(this object value, bool defaultValue) =>
			value is bool flag ? flag : value is int number ? number != 0 : bool.TryParse(Convert.ToString(value), out flag) ? flag : defaultValue;
	}

	public static class StringExtensions
	{
		public static string Format(this string format, params object[] args) => string.Format(format, args);

		public static string ConvertHtmlToPlainText(this string html)
		{
			var text = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			text = Regex.Replace(text, @"<br\s*/?>|</(p|div|li|tr)\s*>", "\n", RegexOptions.IgnoreCase);
			return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim();
		}

		/// <summary>
		/// Removes scripts and event handlers, keeps the rest of the markup.
		/// </summary>
		public static string SanitizeHtml(this string html)
		{
			var text = Regex.Replace(html, @"<script\b.*?</script\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			return Regex.Replace(text, @"\s+on\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "", RegexOptions.IgnoreCase);
		}

		public static DateTime UTCtoLocalTime(this DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
	}

	public static class GZipHelper
	{
		public static byte[] Zip(string value)
		{
			var bytes = Encoding.UTF8.GetBytes(value);
			using (var output = new MemoryStream())
			{
				using (var zip = new GZipStream(output, CompressionMode.Compress))
				{
					zip.Write(bytes, 0, bytes.Length);
				}
				return output.ToArray();
			}
		}

		public static string Unzip(byte[] value)
		{
			using (var zip = new GZipStream(new MemoryStream(value), CompressionMode.Decompress))
			using (var reader = new StreamReader(zip, Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}
	}
}

namespace talnerex.SPS.Utility.GlobalConfiguration
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using talnerex.SPS.Config;
	using talnerex.SPS.DataLayer;
	using Valnonex.Contracts.Platform.Globalization;

	public class GlobalConfigurationProvider
	{
		public static GlobalConfigurationProvider Instance { get; } = new GlobalConfigurationProvider();

		public GlobalConfiguration GlobalConfiguration => new GlobalConfiguration();
	}

	public class GlobalConfiguration
	{
		public CurrencyInfo DefaultCurrency { get; } = new CurrencyInfo
		{
			CurrencyCode = Provider.Instance["talnerex.SPS.Globalization-defaultCurrencyCode"],
			CurrencySymbol = Provider.Instance["talnerex.SPS.Globalization-defaultCurrencySymbol"]
		};

		public CultureConfiguration CultureConfiguration => new CultureConfiguration();
	}

	public class CurrencyInfo
	{
		public string CurrencyCode { get; set; }
		public string CurrencySymbol { get; set; }
	}

	/// <summary>
	/// The languages are the rows of SPSSystemCultureClassBase; the default is the one the setting names.
	/// </summary>
	public class CultureConfiguration
	{
		private readonly List<LanguageInfo> _languages = Db.Table("select ID, Name from SPSSystemCultureClassBase order by Name").Rows.Cast<DataRow>()
			.Select(row => new LanguageInfo { ID = (Guid)row["ID"], Name = (string)row["Name"] }).ToList();

		public IEnumerable<LanguageInfo> ConsoleSupportLanguages => _languages;
		public IEnumerable<LanguageInfo> PortalSupportLanguages => _languages;
		public IEnumerable<LanguageInfo> MailSupportedLanguages => _languages;

		public LanguageInfo DefaultCulture => _languages.FirstOrDefault(l => l.Name == Provider.Instance["talnerex.SPS.Globalization-defaultCulture"]);
		public LanguageInfo DefaultPortalLanguage => DefaultCulture;
		public LanguageInfo DefaultMailLanguage => DefaultCulture;
	}
}
