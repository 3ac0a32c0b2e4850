/*
 * Tests UserProfileManager and UserProfile against users created in the test database. They cover
 * loading a profile's columns and caching it, defaults for an id with no user row, per-user
 * properties, which parts of a profile each save method writes, the session cache of the display
 * name, language fallback and photo URLs. Calls without a user id act on the principal set by
 * SignIn. The username test replaces HttpContext.Current, and both stay set after the test.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Valnonex.BizLogic.Common.UserProfile;
using Xunit;

namespace Valnonex.BizLogic.Common.Tests
{
#pragma warning disable 618
    /// <summary>
    /// Warning 618, the use of members marked Obsolete, is silenced for this class.
    /// </summary>
    public class UserProfileTests : TestBase
    {
        private static UserProfileManager Manager => UserProfileManager.Instance;

        [Fact]
        public void LoadReadsTheUsersRow()
        {
            var user = NewUser("Eva", "Lang");
            var signature = Guid.NewGuid();
            // The bare file name in Photo is expected back under /WM/Images/, and
            // PreferredMailCulture is expected back as MailLanguageID.
            Sql("update SPSUserClassBase set WorkingDayStart = '07:30:00', WorkingDayEnd = '16:00:00', Currency = 'CHF', PreferredMailCulture = '{1}', Gender = 2, " +
                "Photo = 'eva.png', Position = 'Lead', MailAddress = 'eva@example.org', EmailSignature = '{2}', BusinessPhone = '123' where ID = '{0}'", user.Id, English, signature);
            // State comes from the object's common row, not from the user row.
            Sql("update SPSCommonClassBase set State = 3 where UsedInType = '{0}'", user.ObjectId);

            var profile = Manager.LoadUserProfile(user.Id);

            Assert.Equal(user.ObjectId, profile.ObjectID);
            Assert.Equal(3, profile.State);
            Assert.Equal(new object[] { "07:30:00", "16:00:00", "CHF", English, 2, "/WM/Images/eva.png", "Lead", "eva@example.org", signature, "Eva", "Lang", "123" },
                new object[] { profile.WorkingDayStart, profile.WorkingDayEnd, profile.Currency, profile.MailLanguageID, profile.Gender, profile.PhotoUrl,
                    profile.Position, profile.MailAddress, profile.SignatureID, profile.FirstName, profile.LastName, profile.Phone });
            // Loading caches the profile, so GetUserProfile returns the same instance.
            Assert.Same(profile, Manager.GetUserProfile(user.Id));
        }

        [Fact]
        public void AnUnknownUserGetsTheDefaults()
        {
            // An id with no user row doesn't throw; the profile holds the defaults checked below.
            var profile = Manager.GetUserProfile(Guid.NewGuid());

            Assert.Equal(0, profile.Gender);
            // Gender 0 gives the male default photo.
            Assert.Equal(UserProfileManager.DefaultMaleUserPhoto, profile.PhotoUrl);
            Assert.Equal("", profile.Position);
            Assert.Null(profile.Language);
            Assert.Equal("EUR", profile.Currency);
            Assert.Equal(10, profile.GridPageSize);
            Assert.Equal("09:00:00", profile.WorkingDayStart);
            Assert.Equal("18:00:00", profile.WorkingDayEnd);
        }

        [Fact]
        public void PropertiesThroughTheManager()
        {
            var user = NewUser("Kai", "Roth");
            SignIn("kai", user.ObjectId, user.Id);

            // Without a user id these calls act on the signed-in user. The second call names the
            // user and stores an int array.
            Manager.SetProperty("Theme", "dark");
            Manager.SetProperty(user.Id, "Limits", new[] { 3, 5 });

            Assert.Equal("dark", Manager.GetProperty("Theme"));
            Assert.Equal(new[] { 3, 5 }, Manager.GetProperty<int[]>("Limits"));
            Assert.True(Manager.TryGetProperty("Limits", out int[] limits) && limits.Length == 2);
            // TryGetProperty gives false for a missing key instead of throwing.
            Assert.False(Manager.TryGetProperty("Missing", out int[] _));
            Assert.True(Manager.ContainsKey("Theme"));
            Assert.True(Manager.Remove("Theme"));
            Assert.False(Manager.ContainsKey(user.Id, "Theme"));
            // RemoveAll also clears Limits, so the message check below finds it missing.
            Assert.True(Manager.RemoveAll());
            Assert.False(Manager.ContainsKey("Limits"));
            // A missing property throws a plain Exception that names the key and the user's row
            // id.
            Assert.Equal($"The property 'Missing' does not exist in the profile of user {user.Id}.", Assert.Throws<Exception>(() => Manager.GetProperty("Missing")).Message);
            Assert.Equal($"The property 'Limits' does not exist in the profile of user {user.Id}.", Assert.Throws<Exception>(() => Manager.GetProperty<int[]>("Limits")).Message);
        }

        [Fact]
        public void SavedDataLoadsBack()
        {
            var user = NewUser("Ole", "Berg");
            var german = Guid.NewGuid();
            Sql("insert into SPSSystemCultureClassBase (ID, Name) values ('{0}', 'de-CH')", german);
            var profile = Manager.LoadUserProfile(user.Id);
            profile.LanguageID = german;
            profile.Currency = "USD";
            profile.WorkingDayStart = "08:00:00";
            profile.SetProperty("Theme", "dark");
            // SaveUserProfile writes the columns but not the properties. After reloading,
            // LanguageID, Currency and WorkingDayStart are kept and Theme is gone.
            Manager.SaveUserProfile(user.Id);

            profile = Manager.LoadUserProfile(user.Id);
            Assert.Equal(new object[] { german, "USD", "08:00:00", false }, new object[] { profile.LanguageID, profile.Currency, profile.WorkingDayStart, profile.ContainsKey("Theme") });

            profile.SetProperty("Theme", "dark");
            profile.LanguageID = English;
            // SaveDirtyData writes the property but not LanguageID, which reloads as german.
            Manager.SaveDirtyData(user.Id);
            profile = Manager.LoadUserProfile(user.Id);
            Assert.Equal(new object[] { german, "dark" }, new object[] { profile.LanguageID, profile.GetProperty("Theme") });

            // ChangeUserLanguage changes only the language, and the saved property survives.
            Manager.ChangeUserLanguage(English, user.Id);
            profile = Manager.LoadUserProfile(user.Id);
            Assert.Equal(new object[] { English, "dark" }, new object[] { profile.LanguageID, profile.GetProperty("Theme") });
        }

        [Fact]
        public void SavingAnUnknownUserFails()
        {
            var unknown = Guid.NewGuid();
            var message = $"The user {unknown} does not exist.";

            Assert.Equal(message, Assert.Throws<Exception>(() => Manager.SaveUserProfile(unknown)).Message);
            // Loading an unknown user succeeds with defaults. Only saving fails, with the same
            // message through the manager and through the profile.
            Assert.Equal(message, Assert.Throws<Exception>(() => Manager.LoadUserProfile(unknown).Save()).Message);
        }

        [Fact]
        public void UsernameIsCachedInTheSession()
        {
            var user = NewUser("Lia", "Stein");
            SignIn("lia", user.ObjectId, user.Id);
            // A minimal in-process session lets Username cache the name in it.
            var context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;

            Assert.Equal("Lia Stein", new UserProfile.UserProfile().Username);
            // The row changes after the first read, but the name still comes from the session,
            // stored under UserObjectID_ plus the object id.
            Sql("update SPSUserClassBase set LastName = 'Berg' where ID = '{0}'", user.Id);
            Assert.Equal("Lia Stein", new UserProfile.UserProfile().Username);
            Assert.Equal("Lia Stein", context.Session[$"UserObjectID_{user.ObjectId}"]);
        }

        [Fact]
        public void LanguagesFallBackToTheDefault()
        {
            var french = Guid.NewGuid();
            Sql("insert into SPSSystemCultureClassBase (ID, Name) values ('{0}', 'fr-FR')", french);
            // The portal language id matches no culture row, so it falls back to the settings'
            // default culture, English. The French id exists and is kept for console and mail.
            var profile = new UserProfile.UserProfile { LanguageID = french, PortalLanguageID = Guid.NewGuid(), MailLanguageID = french };

            Assert.Equal(new[] { french, English, french }, new[] { profile.ConsoleLanguage.ID, profile.PortalLanguage.ID, profile.MailLanguage.ID });
        }

        [Fact]
        public void PhotoUrls()
        {
            // A blank or whitespace photo gives the default for the gender: 2 gives female, 0
            // gives male.
            Assert.Equal(UserProfileManager.DefaultFemaleUserPhoto, UserProfileManager.GetUserPhotoUrl(" ", 2));
            Assert.Equal(UserProfileManager.DefaultMaleUserPhoto, UserProfileManager.GetUserPhotoUrl(null, 0));
            Assert.Equal("/WM/Images/me.png", UserProfileManager.GetUserPhotoUrl("me.png", 2));
            // These three forms are expected back unchanged instead of getting the /WM/Images/
            // prefix.
            foreach (var kept in new[] { "/wm/a.png", "API/FileStorage/1", "/sps/forms/attachmenthandler.ashx?id=1" })
                Assert.Equal(kept, UserProfileManager.GetUserPhotoUrl(kept, 0));
            Assert.Equal(UserProfileManager.DefaultMaleUserPhoto, new UserProfile.UserProfile().DefaultPhotoUrl);
            var id = Guid.NewGuid();
            // The folder uses the id in N format, 32 hex digits without hyphens, and ends with a
            // slash.
            Assert.Equal($"/SPS/Images/Uploads/ContactPhotos/{id:N}/", UserProfileManager.GetUserImageFolder(id));
        }
    }
}
