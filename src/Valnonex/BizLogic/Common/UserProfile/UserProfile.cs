/*
 * Keeps a user's profile: a concurrent string dictionary of preferences (language, currency, grid
 * page size, working-day bounds, and any other keys, which the generic accessors store as XML)
 * together with identity fields read from the user's database record. Load reads that record
 * inside a transaction and builds a profile, or returns a default-filled profile when the record
 * is empty. Save, SaveDirtyData and SaveLanguage all go through ChangeUserProfile, which loads the
 * record locked for update, hands it to a callback and writes it back. The dictionary and the
 * three language IDs are stored as XML serialized from this class and gzip-compressed into the
 * UserProfileXml column, with ValuesProxy and StringPairList exposing the dictionary to
 * XmlSerializer. Reading a missing well-known key adds its default to the dictionary, while an
 * unknown key throws.
 */
namespace Valnonex.BizLogic.Common.UserProfile
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Xml.Serialization;
	using Valnonex.Contracts.Platform.Globalization;
	using Valnonex.Resources;
	using talnerex.SPS.Config;
	using talnerex.SPS.Contracts.Alerting;
	using talnerex.SPS.DataLayer;
	using talnerex.SPS.DataLayer.Transaction;
	using talnerex.SPS.Security;
	using talnerex.SPS.Utility;
	using talnerex.SPS.Utility.GlobalConfiguration;

	[Serializable]
	public class UserProfile
	{
		/// <summary>
		/// Resource strings are looked up under UserProfileManager's type and used for the
		/// PropertyNotExists and UserNotExists error messages.
		/// </summary>
		private static readonly ResHelper _res = GRM.GetHelper(typeof(UserProfileManager));

		/// <summary>
		/// Stored as TimeSpan text by AssignDefaultValues, so the defaults read back as "09:00:00"
		/// and "18:00:00".
		/// </summary>
		private static readonly TimeSpan _defaultWorkingDayStart = TimeSpan.FromHours(9);
		private static readonly TimeSpan _defaultWorkingDayEnd = TimeSpan.FromHours(18);

		private const string _userLanguagePropertyName = "UserLanguage";
		private const string _userCurrencyPropertyName = "UserCurrency";
		private const string _gridPageSizePropertyName = "GridPageSize";
		/// <summary>
		/// These two names also serve as column names of the user record in Load and Save.
		/// </summary>
		private const string _workingDayStartPropertyName = "WorkingDayStart";
		private const string _workingDayEndPropertyName = "WorkingDayEnd";

		private const MailContentType _defaultMailContentType = talnerex.SPS.Contracts.Alerting.MailContentType.HTML;
		private const int _defaultGender = (int)GenderType.Unknown;

		/// <summary>
		/// Backing store for every string preference; ValuesProxy wraps this same instance during
		/// XML (de)serialization, and SaveDirtyData hands it to another profile.
		/// </summary>
		private ConcurrentDictionary<string, string> _properties;

		/// <summary>
		/// Read from global configuration on every access, with no caching here.
		/// </summary>
		private static IEnumerable<LanguageInfo> ConsoleSupportLanguages => GlobalConfigurationProvider.Instance.GlobalConfiguration.CultureConfiguration.ConsoleSupportLanguages;
		private static IEnumerable<LanguageInfo> PortalSupportLanguages => GlobalConfigurationProvider.Instance.GlobalConfiguration.CultureConfiguration.PortalSupportLanguages;
		private static IEnumerable<LanguageInfo> MailSupportLanguages => GlobalConfigurationProvider.Instance.GlobalConfiguration.CultureConfiguration.MailSupportedLanguages;

		private static LanguageInfo DefaultUserLanguage => GlobalConfigurationProvider.Instance.GlobalConfiguration.CultureConfiguration.DefaultCulture;
		private static LanguageInfo DefaultPortalLanguage => GlobalConfigurationProvider.Instance.GlobalConfiguration.CultureConfiguration.DefaultPortalLanguage;
		private static LanguageInfo DefaultMailLanguage => GlobalConfigurationProvider.Instance.GlobalConfiguration.CultureConfiguration.DefaultMailLanguage;
		private static string DefaultUserCurrency => GlobalConfigurationProvider.Instance.GlobalConfiguration.DefaultCurrency.CurrencyCode;
        /// <summary>
        /// Falls back to 10 when the setting is absent.
        /// </summary>
        private static int DefaultGridPageSize => Provider.Settings.GetInt("talnerex.SPS.Console-gridPageSize", 10);


		/// <summary>
		/// XmlSerializer needs this parameterless constructor; it starts the profile with an empty
		/// dictionary.
		/// </summary>
		public UserProfile() : this(new ConcurrentDictionary<string, string>())
		{ }

		private UserProfile(ConcurrentDictionary<string, string> properties)
		{
			_properties = properties;
		}

		/// <summary>
		/// The name of the language to be used for this user.
		/// </summary>
		[XmlIgnore]
		public string Language
		{
			get { return GetProperty(_userLanguagePropertyName); }
			set { SetProperty(_userLanguagePropertyName, value); }
		}

		/// <summary>
		/// A dictionary containing all available profile properties.
		/// </summary>
		[XmlIgnore]
		public IDictionary<string, string> Properties
		{
			get { return _properties; }
			// The cast requires a ConcurrentDictionary; any other IDictionary makes the setter
			// throw InvalidCastException.
			private set { _properties = (ConcurrentDictionary<string, string>)value; }
		}

		/// <summary>
		/// For workaround, do <b>not</b> use it.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlArray(ElementName = "Properties")]
		[XmlArrayItem(ElementName = "Property", Type = typeof(StringPair))]
		public StringPairList ValuesProxy
		{
			// Each get wraps the live dictionary, not a copy, so when XmlSerializer deserializes
			// it calls StringPairList.Add on the returned object and fills _properties directly;
			// serializing enumerates the current entries.
			get { return new StringPairList(Properties); }
		}

		/// <summary>
		/// The ObjectID of the CurrentUser.
		/// </summary>
		[XmlIgnore]
		public Guid UserID { get; set; }

		[XmlIgnore]
		public string Username
		{
			get
			{
				// The display name is cached in session state under a per-user key such as
				// "UserObjectID_" followed by the GUID, so a current HTTP context with a session
				// is required.
				Guid userObjId = SpsPrincipal.Current.Identity.UserObjectID;
				string key = string.Format("UserObjectID_{0}", userObjId);
				string username = System.Convert.ToString(System.Web.HttpContext.Current.Session[key]);
				if (!string.IsNullOrEmpty(username))
				{
					return username;
				}

				// An empty result is stored as well, but the IsNullOrEmpty check above means every
				// later read repeats this lookup.
				var helper = new UserViewHelper(System.Web.HttpContext.Current.Trace, "{0}");
				username = helper.GetCurrentUserName();
				System.Web.HttpContext.Current.Session[key] = username;
				return username;
			}
		}

		/// <summary>
		/// Gets or sets the level of detail at which this mail should contain.
		/// </summary>
		/// <value>The content type.</value>
		[XmlIgnore]
		[Obsolete("Mail Format setting is excluded from the User Profile")]
		public int MailContentType { get; set; }

		[XmlIgnore]
		public Guid? SignatureID { get; set; }

		/// <summary>
		/// These three IDs and ValuesProxy are the only members without XmlIgnore, so they alone
		/// make up the stored profile XML.
		/// </summary>
		public Guid LanguageID { get; set; }
		public Guid PortalLanguageID { get; set; }
		public Guid MailLanguageID { get; set; }

		[XmlIgnore]
		public int Gender { get; private set; }

		[XmlIgnore]
		public string PhotoUrl { get; set; }

		[XmlIgnore]
		public string DefaultPhotoUrl
		{
			get
			{
				// Only Female selects the female photo; every other value, including Unknown, gets
				// the male photo.
				switch (Gender)
				{
					case (int)GenderType.Female:
						return UserProfileManager.DefaultFemaleUserPhoto;
				}
				return UserProfileManager.DefaultMaleUserPhoto;
			}
		}

		[XmlIgnore]
		public string Position { get; private set; }

		[XmlIgnore]
		public string MailAddress { get; private set; }

		[XmlIgnore]
		public string FirstName { get; private set; }

		[XmlIgnore]
		public string LastName { get; private set; }

		[XmlIgnore]
		public string Phone { get; private set; }

		[XmlIgnore]
		public LanguageInfo ConsoleLanguage => ConsoleSupportLanguages.FirstOrDefault(l => l.ID == LanguageID)
							   ?? DefaultUserLanguage;

		[XmlIgnore]
		public LanguageInfo PortalLanguage => PortalSupportLanguages.FirstOrDefault(l => l.ID == PortalLanguageID)
							   ?? DefaultPortalLanguage;

		[XmlIgnore]
		public LanguageInfo MailLanguage => MailSupportLanguages.FirstOrDefault(l => l.ID == MailLanguageID)
							   ?? DefaultMailLanguage;

		/// <summary>
		/// The currency to be used for this user.
		/// </summary>
		[XmlIgnore]
		public string Currency
		{
			get { return GetProperty(_userCurrencyPropertyName); }
			set { SetProperty(_userCurrencyPropertyName, value); }
		}

		[XmlIgnore]
		public int GridPageSize
		{
			// Going through GetProperty means a missing entry is first stored as the default in
			// text form, for example "10".
			get { return GetProperty(_gridPageSizePropertyName).ParseInt(DefaultGridPageSize); }
			set { SetProperty(_gridPageSizePropertyName, value.ToString()); }
		}

		/// <summary>
		/// The time when the work day starts
		/// </summary>
		[XmlIgnore]
		public string WorkingDayStart
		{
			get { return GetProperty(_workingDayStartPropertyName); }
			set { SetProperty(_workingDayStartPropertyName, value); }
		}

		/// <summary>
		/// The time when the work day ends
		/// </summary>
		[XmlIgnore]
		public string WorkingDayEnd
		{
			get { return GetProperty(_workingDayEndPropertyName); }
			set { SetProperty(_workingDayEndPropertyName, value); }
		}

		[XmlIgnore]
		public Guid ObjectID { get; set; }

		[XmlIgnore]
		public int State { get; set; }

		public string GetProperty(string key)
		{
			// A missing key is filled by AssignDefaultValues and kept; an unknown key throws from
			// that factory and nothing is added.
			return _properties.GetOrAdd(key, AssignDefaultValues);
		}

		public T GetProperty<T>(string key)
		{
			T value;
			// Unlike the string overload, this uses no defaults: a key that is absent throws.
			if (!TryGetProperty<T>(key, out value))
				throw new Exception(_res.GetTypeString("PropertyNotExists", key, UserID));
			return value;
		}

		public bool TryGetProperty<T>(string key, out T value)
		{
			string xml;
			if (_properties.TryGetValue(key, out xml))
			{
				// The stored text must be XML written by SetProperty<T> for the same T; a value
				// written through SetProperty(string, string), such as "10", is not an XML
				// document of that type.
				value = DeserializeXml<T>(xml);
				return true;
			}

			value = default(T);
			return false;
		}

		public void SetProperty(string key, string value)
		{
			// Adds the key or overwrites its value.
			_properties[key] = value;
		}

		public void SetProperty<T>(string key, T value)
		{
			// Stores the value as the full XML document text produced for type T, which
			// TryGetProperty<T> reads back.
			var serializer = new XmlSerializer(typeof(T));
			using (var writer = new StringWriter())
			{
				serializer.Serialize(writer, value);
				_properties[key] = writer.ToString();
			}
		}

		public bool ContainsKey(string key)
		{
			return _properties.ContainsKey(key);
		}

		public bool Remove(string key)
		{
			try
			{
				string dummy;
				// Returns false when the key was absent.
				return _properties.TryRemove(key, out dummy);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				return false;
			}
		}

		public bool RemoveAll()
		{
			try
			{
				_properties.Clear();
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				return false;
			}
		}

		public static UserProfile Load(Guid userId)
		{
			// Snapshot isolation is used only when the setting is true; otherwise ReadCommitted.
			var isolationLevel = Provider.Settings.GetBoolean("talnerex.SPS.Console-useSnapshotIsolation", false)
				? IsolationLevel.Snapshot
				: IsolationLevel.ReadCommitted;

			var classId = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSUserClassBase");
			using (new SpsBizLogicSecurityContext())
			using (var transaction
				= new SPSTransactionScope(
					SPSTransactionScopeOption.Required,
					new SPSTransactionOptions(isolationLevel)))
			{
				// State comes from the common base class and is aliased so it can be read as
				// "State" below.
				var fragment = FragmentRequest.GetSPSFragment(
					classId,
					userId,
					"UserProfileXml, WorkingDayStart, WorkingDayEnd, Currency, PreferredMailCulture, Gender, Photo, Position, MailAddress, EmailSignature, FirstName, LastName, BusinessPhone, T(SPSCommonClassBase).State AS State");

				// No record: the defaults are built in memory and nothing is written. The language
				// IDs stay Guid.Empty, so the language properties resolve to the configured
				// defaults, and the empty dictionary fills currency and working hours on first
				// read.
				if (fragment.IsEmpty)
				{
					var defaultProfile = new UserProfile
					{
						UserID = userId,
#pragma warning disable 618
						MailContentType = (int)talnerex.SPS.Contracts.Alerting.MailContentType.Default,
#pragma warning restore 618
						Gender = _defaultGender,
						Position = string.Empty,
						MailAddress = string.Empty
					};
					// Set after the initializer because DefaultPhotoUrl reads Gender, which must
					// already be assigned.
					defaultProfile.PhotoUrl = defaultProfile.DefaultPhotoUrl;

					transaction.Complete();
					return defaultProfile;
				}

				// The XML gives the dictionary and language IDs. The non-null columns below then
				// overwrite the working hours, currency and mail language that came from the XML,
				// because the setters write into the same dictionary.
				var result = Deserialize(fragment);
				result.UserID = userId;
				result.ObjectID = fragment.ObjectID;

				if (!fragment.IsNull("State"))
				{
					result.State = fragment["State"].ParseInt();
				}
				if (!fragment.IsNull(_workingDayStartPropertyName))
				{
					result.WorkingDayStart = fragment[_workingDayStartPropertyName].ToString();
				}
				if (!fragment.IsNull(_workingDayEndPropertyName))
				{
					result.WorkingDayEnd = fragment[_workingDayEndPropertyName].ToString();
				}
				if (!fragment.IsNull("Currency"))
				{
					result.Currency = fragment["Currency"].ToString();
				}
				if (!fragment.IsNull("PreferredMailCulture"))
				{
					result.MailLanguageID = (Guid)fragment["PreferredMailCulture"];
				}

				// The stored mail format is ignored; every loaded profile gets Default.
				result.MailContentType = (int)talnerex.SPS.Contracts.Alerting.MailContentType.Default;

				// A null column and an unparsable value both give Unknown.
				result.Gender = fragment.IsNull("Gender") ? _defaultGender : fragment["Gender"].ParseInt(_defaultGender);

				string photo = null;
				if (!fragment.IsNull("Photo"))
				{
					photo = fragment["Photo"].ToString();
				}
				result.PhotoUrl = UserProfileManager.GetUserPhotoUrl(photo, result.Gender);

				if (!fragment.IsNull("Position"))
				{
					result.Position = fragment["Position"].ToString();
				}
				if (!fragment.IsNull("MailAddress"))
				{
					result.MailAddress = fragment["MailAddress"].ToString();
				}
				if (!fragment.IsNull("EmailSignature"))
				{
					// The as cast yields null when the column value is not a Guid.
					result.SignatureID = fragment["EmailSignature"] as Guid?;
				}
				if (!fragment.IsNull("FirstName"))
				{
					result.FirstName = fragment["FirstName"].ToString();
				}
				result.LastName = fragment["LastName"].ToString();
				if (!fragment.IsNull("BusinessPhone"))
				{
					result.Phone = fragment["BusinessPhone"].ToString();
				}

				transaction.Complete();
				return result;
			}
		}

		public void Save()
		{
			// The callback runs on the locked record. InjectLanguage keeps the stored XML and
			// replaces only LanguageID, so in-memory dictionary entries reach the database only
			// through the columns written below.
			ChangeUserProfile(userFragment =>
			{
				// NOTE: Language and Signature will be set explicitly ONLY.
				InjectLanguage(userFragment);
				// Reading Currency and the working-day properties through GetProperty stores their
				// defaults if they are missing, so the columns get default values rather than
				// null.
				userFragment["Currency"] = Currency;
				userFragment[_workingDayStartPropertyName] = WorkingDayStart;
				userFragment[_workingDayEndPropertyName] = WorkingDayEnd;
				// This writes the resolved language. A MailLanguageID that is not supported is
				// saved as the default mail language's ID.
				userFragment["PreferredMailCulture"] = MailLanguage.ID;
				userFragment["MailContentType"] = MailContentType;
				// With no signature, DBNull clears the column.
				userFragment["EmailSignature"] = SignatureID.HasValue ? (object)SignatureID.Value : DBNull.Value;
				userFragment["Photo"] = PhotoUrl;
			});
		}

		private void InjectLanguage(SPSFragment userFragment)
		{
			// A null column gives a fresh profile here, so the saved XML then holds only
			// LanguageID and no properties.
			var profile = Deserialize(userFragment);
			profile.LanguageID = LanguageID;
			profile.Serialize(userFragment);
		}

		internal void SaveDirtyData()
		{
			ChangeUserProfile(userFragment =>
			{
				// NOTE: Language will be NOT set in this method.
				var profile = Deserialize(userFragment);
				// The stored dictionary is replaced by this instance's entries while the stored
				// language IDs are kept.
				profile.Properties = _properties;
				profile.Serialize(userFragment);
			});
		}

		internal void SaveLanguage(Guid languageId)
		{
			// Set before the write, so the in-memory value stays changed even if the write throws.
			LanguageID = languageId;

			using (var transaction = new SPSTransactionScope {DisableHistory = true})
			{
				ChangeUserProfile(InjectLanguage);
				transaction.Complete();
			}
		}

		private void ChangeUserProfile(Action<SPSFragment> changeAction)
		{
			var classId = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSUserClassBase");
			using (new SpsBizLogicSecurityContext())
			using (var transaction = new SPSTransactionScope() { DisableHistory = true })
			{
				var fragmentRequest = new FragmentRequest(classId, UserID) { LockForUpdate = true };
				fragmentRequest.Load();
				var userFragment = fragmentRequest.SpsFragment;

				// Unlike Load, which falls back to defaults, a missing record is an error when
				// saving.
				if (userFragment.IsEmpty)
				{
					throw new Exception(_res.GetTypeString("UserNotExists", UserID));
				}

				// If the callback throws, Update and Complete are skipped.
				changeAction(userFragment);

				userFragment.Update();
				transaction.Complete();
			}
		}

		#region Serialization

		private static UserProfile Deserialize(SPSFragment fragment)
		{
			// The column holds gzip-compressed XML bytes; DBNull gives a profile with an empty
			// dictionary and Guid.Empty language IDs.
			var dbValue = fragment["UserProfileXml"];
			if (dbValue == DBNull.Value)
			{
				return new UserProfile();
			}

			var xml = GZipHelper.Unzip((byte[])dbValue);
			var serializer = new XmlSerializer(typeof(UserProfile));
			using (var reader = new StringReader(xml))
			{
				return (UserProfile)serializer.Deserialize(reader);
			}
		}

		private void Serialize(SPSFragment fragment)
		{
			var serializer = new XmlSerializer(typeof(UserProfile));
			using (var writer = new StringWriter())
			{
				// Only the three language IDs and the Properties entries, via ValuesProxy, are
				// written; every other member is XmlIgnore.
				serializer.Serialize(writer, this);
				fragment["UserProfileXml"] = GZipHelper.Zip(writer.ToString());
			}
		}

		#endregion

		/// <summary>
		/// Language gets null, currency the global default, page size the configured size as text,
		/// and working hours "09:00:00" and "18:00:00". Any other key throws, so GetProperty cannot
		/// add arbitrary keys.
		/// </summary>
		private string AssignDefaultValues(string key)
		{
			switch (key)
			{
				case _userLanguagePropertyName:
					return null;
				case _userCurrencyPropertyName:
					return DefaultUserCurrency;
				case _gridPageSizePropertyName:
					return DefaultGridPageSize.ToString();
				case _workingDayStartPropertyName:
					return _defaultWorkingDayStart.ToString();
				case _workingDayEndPropertyName:
					return _defaultWorkingDayEnd.ToString();
				default:
					throw new Exception(_res.GetTypeString("PropertyNotExists", key, UserID));
			}
		}

		private static T DeserializeXml<T>(string xml)
		{
			var serializer = new XmlSerializer(typeof(T));
			using (var reader = new StringReader(xml))
			{
				return (T)serializer.Deserialize(reader);
			}
		}
	}

	[Serializable]
	public sealed class StringPairList : System.Collections.Generic.IEnumerable<StringPair>
	{
		private readonly IDictionary<string, string> _parent;

		public StringPairList(IDictionary<string, string> parent)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");

			_parent = parent;
		}

		public void Add(StringPair item)
		{
			_parent.Add(item.Key, item.Value);
		}

		public IEnumerator<StringPair> GetEnumerator()
		{
			// Each enumeration builds new StringPair copies; changing them does not change the
			// dictionary.
			return _parent.Select(pair => new StringPair { Key = pair.Key, Value = pair.Value }).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	[Serializable]
	public sealed class StringPair
	{
		[XmlAttribute("key")]
		public string Key { get; set; }
		/// <summary>
		/// The value is written as a CDATA section, so text holding markup, such as XML from
		/// SetProperty&lt;T&gt;, goes in without escaping.
		/// </summary>
		public System.Xml.XmlCDataSection CDValue
		{
			get
			{
				var xmlDocument = new System.Xml.XmlDocument();
				return xmlDocument.CreateCDataSection(Value);
			}
			// Called only when the element is present; otherwise Value keeps its empty-string
			// initializer.
			set { Value = value.Value; }
		}

		[XmlIgnore]
		public string Value { get; set; } = string.Empty;
	}
}
