/*
 * Keeps one cache of user profiles keyed by user fragment id for the whole process, reached
 * through a lazily created singleton that is also held in the ASP.NET runtime cache. Almost every
 * method treats an empty user id as the current principal's user and then goes through
 * GetUserProfile, which loads a profile the first time and reuses it afterwards. LoadUserProfile
 * replaces a cached profile with a fresh load. The save methods act only on profiles already in
 * the cache. The file also builds photo URLs.
 */
using System;
using System.Collections.Concurrent;
using System.Web;
using System.Web.Caching;
using Valnonex.Resources;
using talnerex.SPS.DataLayer;
using talnerex.SPS.DataLayer.DataReader;
using talnerex.SPS.Security;
namespace Valnonex.BizLogic.Common.UserProfile
{
    public class UserProfileManager
    {
        private static readonly ResHelper Res = GRM.GetHelper(typeof(UserProfileManager));
        private const string ContactPhotosRootPath = "/WM/Images/Uploads/ContactPhotos/";
        public const string DefaultMaleUserPhoto = "/WM/Images/Uploads/ContactPhotos/EmptyUserMale.png";
        public const string DefaultFemaleUserPhoto = "/WM/Images/Uploads/ContactPhotos/EmptyUserFemale.png";
        /// <summary>
        /// Lazy with its default mode runs GenerateInstance only once, even when threads race on
        /// first access.
        /// </summary>
        private static readonly Lazy<UserProfileManager> Singleton = new Lazy<UserProfileManager>(GenerateInstance);

        private UserProfileManager()
        {
            UserProfiles = new ConcurrentDictionary<Guid, UserProfile>();
        }

        public static UserProfileManager Instance => Singleton.Value;

        /// <summary>
        /// The current principal's user fragment id, used wherever a caller passes an empty id.
        /// </summary>
        public Guid CurrentUserId => SpsPrincipal.Current.Identity.UserFragmentID;

        /// <summary>
        /// Entries are never evicted here; LoadUserProfile can only replace them.
        /// </summary>
        protected ConcurrentDictionary<Guid, UserProfile> UserProfiles { get; }

        /// <summary>
        /// An empty or whitespace photo gives the female default only for GenderType.Female, and
        /// the male default for any other value. Paths starting with "/WM", "api/filestorage" or
        /// the attachment handler are kept, ignoring case. Anything else is prefixed, so
        /// "Uploads/a.png" becomes "/WM/Images/Uploads/a.png".
        /// </summary>
        public static string GetUserPhotoUrl(string photo, int gender) =>
            string.IsNullOrWhiteSpace(photo)
                ? gender == (int)GenderType.Female ? DefaultFemaleUserPhoto : DefaultMaleUserPhoto
                : !photo.StartsWith("/WM", StringComparison.InvariantCultureIgnoreCase) &&
                  !photo.StartsWith("api/filestorage", StringComparison.InvariantCultureIgnoreCase) &&
                  !photo.StartsWith("/sps/forms/attachmenthandler.ashx?", StringComparison.InvariantCultureIgnoreCase) ? "/WM/Images/" + photo : photo;

        [Obsolete("Used only in legacy UI logic")]
        public string UserImageFolder => GetUserImageFolder(CurrentUserId);

        [Obsolete("Used only in legacy UI logic")]
        public static string GetUserImageFolder(Guid userId) =>
            String.Format("/SPS/Images/Uploads/ContactPhotos/{0:N}/", userId);

        public UserProfile GetUserProfile(Guid userId = default(Guid))
        {
            if (userId == Guid.Empty)
            {
                userId = CurrentUserId;
            }
            // When Load returns null the factory throws, so an unknown user is never cached. Under
            // concurrency the factory may run more than once for one id, but only one result is
            // kept.
            return UserProfiles.GetOrAdd(userId, id => UserProfile.Load(id) ?? throw new Exception(Res.GetTypeString("UserNotExists", id)));
        }

        public UserProfile LoadUserProfile(Guid userId = default(Guid))
        {
            if (userId == Guid.Empty)
            {
                userId = CurrentUserId;
            }
            // Reloads unconditionally and overwrites any cached profile, dropping unsaved changes
            // held by the old instance.
            return UserProfiles[userId] = UserProfile.Load(userId);
        }

        public UserProfile SaveUserProfile(Guid userId = default(Guid))
        {
            if (userId == Guid.Empty)
            {
                userId = CurrentUserId;
            }
            // Only a profile already in the cache can be saved, so an existing user who was never
            // loaded still makes this throw.
            if (!UserProfiles.TryGetValue(userId, out var userProfile))
            {
                throw new Exception(Res.GetTypeString("UserNotExists", userId));
            }
            userProfile.Save();
            return userProfile;
        }

        public void SaveDirtyData(Guid userId = default(Guid))
        {
            if (userId == Guid.Empty)
            {
                userId = CurrentUserId;
            }
            // Unlike SaveUserProfile, this does nothing when the profile is not cached.
            if (UserProfiles.TryGetValue(userId, out var userProfile))
            {
                userProfile.SaveDirtyData();
            }
        }

        public void ChangeUserLanguage(Guid languageId, Guid userId = default(Guid))
        {
            // Loads and caches the profile first if needed.
            GetUserProfile(userId).SaveLanguage(languageId);
        }

        [Obsolete("Used only in legacy UI logic")]
        public bool ContainsKey(string key) =>
            ContainsKey(CurrentUserId, key);

        [Obsolete("Used only in legacy UI logic")]
        public bool ContainsKey(Guid userId, string key) =>
            GetUserProfile(userId).ContainsKey(key);

        [Obsolete("Used only in legacy UI logic")]
        public string GetProperty(string key) =>
            GetProperty(CurrentUserId, key);

        [Obsolete("Used only in legacy UI logic")]
        public T GetProperty<T>(string key) =>
            GetProperty<T>(CurrentUserId, key);

        [Obsolete("Used only in legacy UI logic")]
        public bool TryGetProperty<T>(string key, out T value) =>
            GetUserProfile().TryGetProperty(key, out value);

        [Obsolete("Used only in legacy UI logic")]
        public string GetProperty(Guid userId, string key) =>
            GetUserProfile(userId).GetProperty(key);

        [Obsolete("Used only in legacy UI logic")]
        public T GetProperty<T>(Guid userId, string key) =>
            GetUserProfile(userId).GetProperty<T>(key);

        [Obsolete("Used only in legacy UI logic")]
        public string SetProperty(string key, string value) =>
            SetProperty(CurrentUserId, key, value);

        [Obsolete("Used only in legacy UI logic")]
        public T SetProperty<T>(string key, T value) =>
            SetProperty(CurrentUserId, key, value);

        [Obsolete("Used only in legacy UI logic")]
        public string SetProperty(Guid userId, string key, string value)
        {
            // Returns the argument as passed, not a value read back from the profile.
            GetUserProfile(userId).SetProperty(key, value);
            return value;
        }

        [Obsolete("Used only in legacy UI logic")]
        public T SetProperty<T>(Guid userId, string key, T value)
        {
            GetUserProfile(userId).SetProperty(key, value);
            return value;
        }

        [Obsolete("Used only in legacy UI logic")]
        public bool Remove(string key) => Remove(CurrentUserId, key);

        [Obsolete("Used only in legacy UI logic")]
        public bool Remove(Guid userId, string key) => GetUserProfile(userId).Remove(key);

        [Obsolete("Used only in legacy UI logic")]
        public bool RemoveAll(Guid userId = default(Guid)) => GetUserProfile(userId).RemoveAll();


        private static UserProfileManager GenerateInstance()
        {
            // Reuses an instance already stored under the key UserProfileManager in the runtime
            // cache. Otherwise it creates one and stores it with no expiry and NotRemovable
            // priority, so cache trimming does not drop it.
            var instance = HttpRuntime.Cache["UserProfileManager"] as UserProfileManager;
            if (instance == null)
            {
                instance = new UserProfileManager();
                HttpRuntime.Cache.Insert("UserProfileManager", instance, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
            }
            return instance;
        }
    }
}
