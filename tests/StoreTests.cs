using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Xunit;

namespace DraleRel.Tests
{
    // The local store as StandardEnvironment maps it for the network queue
    public class StoreTests
    {
        static DbInstance Open(string name)
        {
            var folder = ApplicationData.Current.LocalFolder.CreateFolderAsync("store", CreationCollisionOption.OpenIfExists).GetAwaiter().GetResult();
            var db = new DbInstance(name, folder);
            db.Map<NetworkRequest>()
                .Automap(i => i.Id)
                .WithIndex<NetworkRequestState, DateTime>("StateWhen", i => i.State, i => i.When)
                .WithIndex<DateTime>("BestBefore", i => i.BestBefore)
                .WithIndex<String>("cid1", i => i.Group);
            db.Initialize();
            return db;
        }

        static NetworkRequest Request(string id, NetworkRequestState state, DateTime when, string group = "g")
        {
            return new NetworkRequest { Id = id, Url = "http://host/" + id, State = state, When = when, BestBefore = when.AddDays(1), Group = group };
        }

        [Fact]
        public void SavedRowsSurviveUpdateDeleteCompactAndReopen()
        {
            var now = DateTime.Now;
            var db = Open("save");
            var table = db.Table<NetworkRequest>();
            table.Save(Request("a", NetworkRequestState.NEW, now));
            table.Save(Request("b", NetworkRequestState.NEW, now));
            var grown = Request("a", NetworkRequestState.SENT, now);
            grown.Data["body"] = new string('x', 200);
            table.Save(grown);
            table.DeleteByKey("b");

            Assert.Equal(NetworkRequestState.SENT, table.LoadByKey("a").State);
            Assert.Null(table.LoadByKey("b"));
            long before = table.GetInfo().DataSize;
            table.Compact();
            Assert.True(table.GetInfo().DataSize < before);
            Assert.Equal(200, table.LoadByKey("a").Data["body"].Length);
            db.Dispose();
            Assert.Equal("http://host/a", table.LoadByKey("a").Url);
            db.Dispose();

            var reopened = Open("save").Table<NetworkRequest>();
            Assert.Equal(1, reopened.Count());
            Assert.Equal("http://host/a", reopened.LoadByKey("a").Url);
            Assert.Null(reopened.LoadByKey("b"));
        }

        [Fact]
        public void OneKeyIndexFindsByKeyAndRangeInOrder()
        {
            var now = DateTime.Now;
            var table = Open("one").Table<NetworkRequest>();
            for (int i = 0; i < 4; i++)
            {
                table.Save(Request("r" + i, NetworkRequestState.NEW, now.AddMinutes(3 - i), i % 2 == 0 ? "even" : "odd"));
            }

            Assert.Equal(new[] { "r0", "r2" }, table.IndexQueryByKey("cid1", "even").ToList().Select(r => r.Id).OrderBy(s => s));
            var after = table.IndexQuery<DateTime>("BestBefore").GreaterThan(now.AddDays(1).AddMinutes(1), true).ToList();
            Assert.Equal(new[] { "r2", "r1", "r0" }, after.Select(r => r.Id));
            Assert.Equal(new[] { "r3" }, table.IndexQuery<DateTime>("BestBefore").LessThan(now.AddDays(1).AddMinutes(1)).ToIdList<string>());
            Assert.Equal("r3", table.IndexQuery<DateTime>("BestBefore").LessThan(DateTime.MaxValue).Take(1).ToList().Single().Id);
        }

        [Fact]
        public void TwoKeyIndexSelectsWaitingRequestsAsTheQueueDoes()
        {
            var now = DateTime.Now;
            var table = Open("two").Table<NetworkRequest>();
            table.Save(Request("due", NetworkRequestState.NEW, now.AddSeconds(-5)));
            table.Save(Request("later", NetworkRequestState.NEW, now.AddMinutes(5)));
            table.Save(Request("sent", NetworkRequestState.SENT, now.AddSeconds(-5)));
            table.Save(Request("done", NetworkRequestState.DONE, now.AddSeconds(-5)));

            Assert.Equal(new[] { "due" }, table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.NEW, now, true).ToIdList<string>());
            Assert.Equal(new[] { "later" }, table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.NEW, now, true).LessThan(NetworkRequestState.NEW, now.AddDays(365), true).Take(1).ToIdList<string>());
            Assert.Equal(new[] { "sent" }, table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").Key(NetworkRequestState.SENT, now.AddSeconds(-5)).ToIdList<string>());
        }

        [Fact]
        public async Task WritesHandedOverBackToBackRunInThatOrder()
        {
            var db = Open("order");
            var order = new List<int>();
            // handed over from a pool thread, as the player's state changes are
            await Task.Run(() => Task.WhenAll(Enumerable.Range(0, 10).Select(i => db.BulkWriteAsync(() => order.Add(i))).ToList()));
            Assert.Equal(Enumerable.Range(0, 10), order);
        }
    }
}
