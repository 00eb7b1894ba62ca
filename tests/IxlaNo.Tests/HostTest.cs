/*
 * Base class of all service tests. The constructor copies the template database under a unique
 * name, and Dispose drops that copy. xUnit makes a new instance for every test, so each test
 * starts from identical data. Call opens a Mandant for one user on that copy and hands the request
 * to Program.Call. Ok and Status wrap Call with assertions, and Scalar reads values directly with
 * Npgsql.
 */
using System;
using System.Threading;
using IxlaNo.Host;
using Npgsql;
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxlaNo.Tests
{
    /// <summary>
    /// Each test runs on its own copy of the seeded database (template ixlano_seed, made by
    /// stubs/db/start) and calls the services the way the example host does.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Shared by all instances and incremented atomically. With the process ID it makes names
        /// such as ixlano_test_4321_3 for the third test of process 4321.
        /// </summary>
        static int counter;
        readonly string admin, database;
        protected readonly string ConnectionString;

        protected HostTest()
        {
            // Pooling is off so that closed connections really end their sessions and leave
            // nothing attached to the databases being created or dropped.
            var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("IXLANO_DB") ?? Program.DefaultDatabase) { Pooling = false };
            database = "ixlano_test_" + Environment.ProcessId + "_" + Interlocked.Increment(ref counter);
            // CREATE and DROP DATABASE cannot run while connected to the target, so admin commands
            // go through the postgres database.
            builder.Database = "postgres";
            admin = builder.ConnectionString;
            Admin("CREATE DATABASE " + database + " TEMPLATE ixlano_seed");
            builder.Database = database;
            ConnectionString = builder.ConnectionString;
        }

        void Admin(string sql)
        {
            using (var connection = new NpgsqlConnection(admin)) { connection.Open(); new NpgsqlCommand(sql, connection).ExecuteNonQuery(); }
        }

        /// <summary>
        /// WITH (FORCE) ends any sessions still open on the copy, so the drop does not fail because
        /// of one.
        /// </summary>
        public void Dispose() { Admin("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)"); }

        protected DataActionResult Call(string service, string verb, string key = null, string body = null, bool validate = false,
            string user = "demo", string where = null, string version = null)
        {
            // Mandant 1 is opened for the given user and disposed after each call, so no state
            // carries over between calls.
            using (var mandant = new Mandant(ConnectionString, 1, user))
                return Program.Call(mandant, service, verb, key, body, validate, where, version);
        }

        /// <summary>Calls and expects success; gives the reply's data.</summary>
        protected DataContainer Ok(string service, string verb, string key = null, string body = null, bool validate = false)
        {
            var result = Call(service, verb, key, body, validate);
            // On failure, the assertion message is the whole reply as JSON.
            Assert.True(result.Status == DataActionResultStatus.Success, Program.ToJson(result));
            // Gives null when the reply's Value is not a DataContainer.
            return result.Value as DataContainer;
        }

        /// <summary>One value read straight from the test database; the values are bound as $1, $2, ….</summary>
        protected object Scalar(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                var command = new NpgsqlCommand(sql, connection);
                // The parameters have no names, so Npgsql binds them by position to $1, $2 in the
                // order given.
                foreach (object value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
                return command.ExecuteScalar();
            }
        }

        protected static void Status(DataActionResult result, DataActionResultStatus status, string text = null)
        {
            Assert.True(result.Status == status, Program.ToJson(result));
            // A null code or text counts as empty, so messages without one simply fail to match.
            if (text != null) Assert.Contains(result.Messages, message => (message.MessageCode ?? "") == text || (message.Message ?? "").Contains(text));
        }
    }
}
