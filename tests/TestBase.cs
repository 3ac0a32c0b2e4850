using System;
using Npgsql;
using talnerex.SPS.Config;
using talnerex.SPS.Security;
using Valnonex.BizLogic.Common.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valnonex.BizLogic.Common.Tests
{
    /// <summary>
    /// Gives the tests a fresh database, copied from the one that stubs/pg-start creates.
    /// </summary>
    public abstract class TestBase
    {
        static TestBase()
        {
            var settings = new NpgsqlConnectionStringBuilder(Provider.Instance["talnerex.SPS.DataLayer-connectionString"]);
            var name = settings.Database;
            settings.Database = "postgres";
            using (var connection = new NpgsqlConnection(settings.ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand($"drop database if exists {name}", connection).ExecuteNonQuery();
                new NpgsqlCommand($"create database {name} template valnonex", connection).ExecuteNonQuery();
            }
            Sql("insert into SPSSystemCultureClassBase (ID, Name) values ('{0}', 'en-US')", English);
        }

        /// <summary>
        /// The default culture of the settings.
        /// </summary>
        protected static readonly Guid English = Guid.NewGuid();

        protected static void Sql(string sql, params object[] args) => DataLayerHelper.ExecuteNonQuery(string.Format(sql, args));

        /// <summary>
        /// A user object: its SPSUserClassBase and SPSCommonClassBase rows.
        /// </summary>
        protected static (Guid ObjectId, Guid Id) NewUser(string firstName, string lastName)
        {
            var user = (ObjectId: Guid.NewGuid(), Id: Guid.NewGuid());
            Sql("insert into SPSUserClassBase (ID, UsedInType, FirstName, LastName) values ('{0}', '{1}', '{2}', '{3}')", user.Id, user.ObjectId, firstName, lastName);
            Sql("insert into SPSCommonClassBase (ID, UsedInType, TypeID) values ('{0}', '{1}', '5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e10')", Guid.NewGuid(), user.ObjectId);
            return user;
        }

        protected static void SignIn(string name, Guid objectId, Guid fragmentId) =>
            SpsPrincipal.Current = new SpsPrincipal(new SpsIdentity(name, objectId, fragmentId));
    }
}
