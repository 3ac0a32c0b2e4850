/*
 * Exercises the business-logic helpers against a live database: the product version, direct SQL
 * through DataLayerHelper, the current user's display name, and the default language a user
 * inherits from locations. Each test builds its rows with raw SQL through the shared base class,
 * then checks the helper's result. The name test edits the shared user type and table, and puts
 * the column back in a finally block. Location and UserAt build the location chains that the
 * language test walks.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Web;
using Valnonex.BizLogic.Common.UserProfile;
using Valnonex.BizLogic.Common.Utility;
using Xunit;

namespace Valnonex.BizLogic.Common.Tests
{
    public class UtilityTests : TestBase
    {
        [Fact]
        public void ProductVersionComesFromTheSetting()
        {
            Assert.Equal("7.4.2", ProductHelper.ProductVersion);
        }

        [Fact]
        public void DirectSqlReadsAndChangesRows()
        {
            var id = Guid.NewGuid();
            // The update names the column in brackets and the insert doesn't, so both spellings
            // reach the database.
            DataLayerHelper.ExecuteNonQuery($"insert into SPSLocationClassBase (ID, Name) values ('{id}', 'Berlin')");
            DataLayerHelper.ExecuteNonQuery($"update SPSLocationClassBase set [Name] = 'Bonn' where ID = '{id}'");

            // The parameter form and the literal form read the same row, which shows both
            // overloads see the update.
            var byParameter = DataLayerHelper.RunDirectSQLQuery("select Name from SPSLocationClassBase where ID = @id", new[] { new SqlParameter("@id", id) });
            var all = DataLayerHelper.RunDirectSQLQuery("select [Name] from SPSLocationClassBase where Name = 'Bonn'");

            Assert.Equal("Bonn", byParameter.Rows[0]["Name"]);
            // A count of one holds only if no other row in the table is already named Bonn.
            Assert.Equal(1, all.Rows.Count);
            Assert.True(DataLayerHelper.UseSuppressRecompile());
        }

        [Fact]
        public void CurrentUserNameUsesTheTypesDisplayExpression()
        {
            var user = NewUser("Ann", "Smith");
            SignIn("ann", user.ObjectId, user.Id);
            var trace = new TraceContext(new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null)));
            var view = new UserViewHelper(trace, "[{0}]");

            // UserHelper keeps the display expression once it has read one; start as a new process would.
            typeof(UserHelper).GetField("_displayExpression", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // With no display expression, the name falls back to the sign-in name "ann".
            Sql("update SPSSchemaType set DisplayExpression = null where Name = 'SPSUserType'");
            Assert.Equal("ann", UserHelper.GetCurrentUserName());

            // The doubled single quotes inside the SQL literal store the expression
            // concat(FirstName, ' ', LastName).
            Sql("update SPSSchemaType set DisplayExpression = 'concat(FirstName, '' '', LastName)' where Name = 'SPSUserType'");
            Assert.Equal("Ann Smith", UserHelper.GetCurrentUserName());
            Assert.Equal("[Ann Smith]", view.GetCurrentUserName());

            // With LastName gone, the expression can no longer run, and the view falls back to
            // "[ann]".
            Sql("alter table SPSUserClassBase rename column LastName to Surname");
            try
            {
                Assert.Equal("[ann]", view.GetCurrentUserName());
            }
            finally
            {
                // The column is renamed back even when the assertion fails, so later tests still
                // find LastName.
                Sql("alter table SPSUserClassBase rename column Surname to LastName");
            }
        }

        [Fact]
        public void LocationDefaultLanguageClimbsParentLocations()
        {
            var culture = Guid.NewGuid();
            // Only the country gets this culture; city and office pass null.
            Sql("insert into SPSSystemCultureClassBase (ID, Name) values ('{0}', 'de-DE')", culture);
            var country = Location(null, culture);
            var city = Location(country, null);
            var office = Location(city, null);

            Assert.Equal(culture, UserHelper.GetLocationDefaultLanguage(UserAt(country)));
            // The office has no culture itself, so the lookup climbs office, then city, then
            // country.
            Assert.Equal(culture, UserHelper.GetLocationDefaultLanguage(UserAt(office)));
            // A location with no culture and no parent yields Guid.Empty.
            Assert.Equal(Guid.Empty, UserHelper.GetLocationDefaultLanguage(UserAt(Location(null, null))));
        }

        /// <summary>
        /// A shared objectId ties the new location row to a common row, whose Location column holds
        /// the parent; the location's ID is returned.
        /// </summary>
        private static Guid Location(Guid? parent, Guid? culture)
        {
            var objectId = Guid.NewGuid();
            var id = Guid.NewGuid();
            Sql("insert into SPSLocationClassBase (ID, UsedInType, DefaultCulture) values ('{0}', '{1}', {2})", id, objectId, culture == null ? "null" : $"'{culture}'");
            Sql("insert into SPSCommonClassBase (ID, UsedInType, Location) values ('{0}', '{1}', {2})", Guid.NewGuid(), objectId, parent == null ? "null" : $"'{parent}'");
            return id;
        }

        private static Guid UserAt(Guid location)
        {
            var user = NewUser("Max", "Muster");
            // Moves the new user's common row to the given location, then returns the user's Id
            // for the lookup.
            Sql("update SPSCommonClassBase set Location = '{0}' where UsedInType = '{1}'", location, user.ObjectId);
            return user.Id;
        }
    }
}
