/*
 * Checks the tick link between a server and its databases, and that a server list survives a
 * binary round trip. Each test builds a server through ServerWith, flips ticks on one side and
 * asserts the other. A null IsServerChecked stands for a mixed state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Skrypter.Models;
using Xunit;

namespace Skrypter.Tests
{
    public class ServerModelTests
    {
        private static ServerModel ServerWith(params string[] names)
        {
            var server = new ServerModel { ServerID = 1, ServerName = "SQL01" };
            foreach (string name in names)
            {
                // Each database gets the same server in its constructor and in DBs. The tests that
                // tick a database and then read IsServerChecked rely on that pairing.
                server.DBs.Add(new Database(server) { DbName = name });
            }
            return server;
        }

        [Fact]
        public void ServerTickIsPushedToEveryDatabase()
        {
            var server = ServerWith("Sales", "Stock");

            server.IsServerChecked = true;
            Assert.All(server.DBs, d => Assert.True(d.IsDbChecked));

            server.IsServerChecked = false;
            Assert.All(server.DBs, d => Assert.False(d.IsDbChecked));
        }

        [Fact]
        public void DatabaseTicksMakeTheServerTrueFalseOrMixed()
        {
            var server = ServerWith("Sales", "Stock");

            // With one of two databases ticked, the server reads null. Ticking the second then
            // makes it true.
            server.DBs[0].IsDbChecked = true;
            Assert.Null(server.IsServerChecked);

            server.DBs[1].IsDbChecked = true;
            Assert.True(server.IsServerChecked);

            server.DBs[0].IsDbChecked = false;
            Assert.Null(server.IsServerChecked);
            // Unticking one database changes only the server's state, not its sibling's tick.
            Assert.True(server.DBs[1].IsDbChecked);

            server.DBs[1].IsDbChecked = false;
            Assert.False(server.IsServerChecked);
        }

        [Fact]
        public void ClearDatabasesEmptiesTheListAndUnticksTheServer()
        {
            var server = ServerWith("Sales", "Stock");
            // The server is ticked first, so a false afterwards shows that clearing reset the tick
            // rather than leaving it unset.
            server.IsServerChecked = true;

            server.ClearDatabases.Execute(null);

            Assert.Empty(server.DBs);
            Assert.False(server.IsServerChecked);
        }

        [Fact]
        public void ServerListWithAListenerSurvivesTheSavedFileRoundTrip()
        {
            var servers = new ObservableCollection<ServerModel> { ServerWith("Sales", "Stock") };
            var changes = new List<string>();
            // The listener is attached before serializing, so the round trip runs with an event
            // handler on the object graph.
            servers[0].PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            var formatter = new BinaryFormatter();

            ObservableCollection<ServerModel> loaded;
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, servers);
                stream.Position = 0;
                loaded = (ObservableCollection<ServerModel>)formatter.Deserialize(stream);
            }

            Assert.Equal("SQL01", loaded[0].ServerName);
            Assert.Equal(new[] { "Sales", "Stock" }, loaded[0].DBs.Select(d => d.DbName));
            loaded[0].DBs[0].IsDbChecked = true;
            // The loaded copy still reports mixed when one of its two databases is ticked, so the
            // database-to-server link works after loading.
            Assert.Null(loaded[0].IsServerChecked);
        }
    }
}
