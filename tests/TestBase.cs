/*
 * Builds the test database once per process and gives the test classes helpers to fill it. The
 * static constructor drops and recreates the database named in the connection setting as a copy of
 * valnonex_schema. It then adds the English culture and a ticket type with its classes and
 * attributes, using the schema's SQL functions. Test classes call Sql, NewUser, NewTicket and
 * SignIn from their own static members, which runs this constructor first. The tests share the
 * database and static state such as SpsPrincipal.Current, so the assembly attribute turns off
 * parallel runs.
 */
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
    /// Gives the tests a fresh database, copied from the untouched schema database that stubs/pg-start creates.
    /// </summary>
    public abstract class TestBase
    {
        static TestBase()
        {
            // The drop and create run from the postgres database, because PostgreSQL can't drop
            // the database a connection is using.
            var settings = new NpgsqlConnectionStringBuilder(Provider.Instance["talnerex.SPS.DataLayer-connectionString"]);
            var name = settings.Database;
            settings.Database = "postgres";
            using (var connection = new NpgsqlConnection(settings.ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand($"drop database if exists {name}", connection).ExecuteNonQuery();
                // Copying the template starts each run from the untouched schema. Data left from
                // earlier runs goes away with the drop.
                new NpgsqlCommand($"create database {name} template valnonex_schema", connection).ExecuteNonQuery();
            }
            // The static Guid fields are already set here, because static field initializers run
            // before the static constructor body wherever they appear in the source.
            Sql("insert into SPSSystemCultureClassBase (ID, Name) values ('{0}', 'en-US')", English);
            // Each attribute's label is its name plus ' label'. Impact refers to TestImpact by
            // Value, and Owner refers to SPSUserClassBase. The type row's expression builds '#' +
            // Number + ' ' + Title, and its last value names Number, which JournalTests reads back
            // as AutoNumberID.
            Sql(@"select SPSDefineClass(gen_random_uuid(), 'TestImpact', 1, 'Impact', 'concat(DisplayString, ''!'')');
                select SPSDefineClass('{0}', 'TestTicket', 0, 'Ticket', 'Title');
                select SPSDefineAttribute('TestTicket', a.name, a.type, a.sqltype, a.name || ' label', a.ref, a.key) from (values
                    ('Title', 1, 'text', null, null), ('Number', 2, 'int', null, null), ('Impact', 2, 'int', 'TestImpact', 'Value'),
                    ('Owner', 1, 'uuid', 'SPSUserClassBase', null), ('Amount', 7, 'numeric', null, null), ('DueDate', 4, 'timestamp', null, null),
                    ('Done', 3, 'int', null, null), ('Hours', 5, 'float8', null, null), ('Attachment', 8, 'bytea', null, null),
                    ('TimeStamp', 2, 'int', null, null)) as a(name, type, sqltype, ref, key);
                select SPSDefineClass(gen_random_uuid(), 'TestTicketItem', 0, 'Item', 'Note');
                select SPSDefineAttribute('TestTicketItem', 'Note', 1, 'text', 'Note label');
                insert into SPSSchemaType values ('{1}', 'TestTicketType', 'concat(''#'', Number, '' '', Title)', '{0}', 'Number');
                select SPSAddTypeClass('TestTicketType', 'TestTicket', 0, 0);
                select SPSAddTypeClass('TestTicketType', 'SPSCommonClassBase', 0, 1);
                select SPSAddTypeClass('TestTicketType', 'TestTicketItem', 1, 2)", TicketClass, TicketType);
        }

        /// <summary>
        /// A type TestTicketType: main class TestTicket (single fragment), SPSCommonClassBase, TestTicketItem (multi fragment).
        /// </summary>
        protected static readonly Guid TicketType = Guid.NewGuid();
        protected static readonly Guid TicketClass = Guid.NewGuid();

        /// <summary>
        /// The default culture of the settings.
        /// </summary>
        protected static readonly Guid English = Guid.NewGuid();

        /// <summary>
        /// string.Format pastes the arguments into the SQL text, so literal braces must be doubled
        /// and text values need quotes written in the SQL.
        /// </summary>
        protected static void Sql(string sql, params object[] args) => DataLayerHelper.ExecuteNonQuery(string.Format(sql, args));

        /// <summary>
        /// A user object: its SPSUserClassBase and SPSCommonClassBase rows.
        /// </summary>
        protected static (Guid ObjectId, Guid Id) NewUser(string firstName, string lastName)
        {
            // ObjectId goes into UsedInType of both rows. Id is the SPSUserClassBase row's own ID,
            // the value tests pass as the creator or user id.
            var user = (ObjectId: Guid.NewGuid(), Id: Guid.NewGuid());
            Sql("insert into SPSUserClassBase (ID, UsedInType, FirstName, LastName) values ('{0}', '{1}', '{2}', '{3}')", user.Id, user.ObjectId, firstName, lastName);
            Sql("insert into SPSCommonClassBase (ID, UsedInType, TypeID) values ('{0}', '{1}', '5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e10')", Guid.NewGuid(), user.ObjectId);
            return user;
        }

        /// <summary>
        /// A ticket object with its TestTicket and SPSCommonClassBase rows.
        /// </summary>
        protected static (Guid ObjectId, Guid Id) NewTicket(string title, int number)
        {
            // The title is pasted between single quotes, so it must not contain one. The common
            // row ties the object to TicketType.
            var ticket = (ObjectId: Guid.NewGuid(), Id: Guid.NewGuid());
            Sql("insert into TestTicket (ID, UsedInType, Title, Number) values ('{0}', '{1}', '{2}', {3})", ticket.Id, ticket.ObjectId, title, number);
            Sql("insert into SPSCommonClassBase (ID, UsedInType, TypeID) values ('{0}', '{1}', '{2}')", Guid.NewGuid(), ticket.ObjectId, TicketType);
            return ticket;
        }

        /// <summary>
        /// Sets the static current principal, which the manager calls without a user id read. It
        /// stays set for the tests that run after.
        /// </summary>
        protected static void SignIn(string name, Guid objectId, Guid fragmentId) =>
            SpsPrincipal.Current = new SpsPrincipal(new SpsIdentity(name, objectId, fragmentId));
    }
}
