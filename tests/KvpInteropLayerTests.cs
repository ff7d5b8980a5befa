/*
 * Checks that the layer takes only the answer numbered like its latest request, then lists an
 * empty tree; tests run serially because they share the same registry keys.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvevo.HyperSnapshot.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using Xunit;

    public sealed class KvpInteropLayerTests
    {
        [Fact]
        public void OnlyTheLastRequestsAnswerIsTakenAndAnEmptyListIsReceived()
        {
            KvpInteropLayer Layer = new KvpInteropLayer();
            BlockingCollection<string> Events = new BlockingCollection<string>();
            Layer.SnapshotsListRequestStarted += (sender, e) => Events.Add("ListRequestStarted");
            Layer.SnapshotsListReceived += (sender, e) => Events.Add("ListReceived");
            Layer.SnapshotStarted += (sender, e) => Events.Add("SnapshotStarted");
            Layer.SnapshotCompleted += (sender, e) => Events.Add("SnapshotCompleted " + e.IsSuccessful);
            using (new KvpHost())
            {
                Layer.Initialize();
                Assert.True(Layer.RequestSnapshot());
                Assert.True(Layer.RequestSnapshot());
                // Answers request 1 while request 2 is pending; ReadHost wants the prefix "2|", so
                // this raises no event.
                KvpHost.Write("HssResponse", (int.Parse(KvpHost.Request.Split('|')[0]) - 1) + "|OK");
                Thread.Sleep(2000);
                // The failed answer to request 2 raises "SnapshotCompleted False" and makes the
                // layer send request 3, a List.
                KvpHost.Answer("Snapshot", "Failed");
                KvpHost.Answer("List", KvpHost.List());
                // The host never beats, so no connection event is added to these five.
                KvpHost.WaitUntil(() => Events.Count == 5);
                Layer.Deinitialize();
            }

            Assert.Empty(Layer.CurrentSnapshots);
            Assert.Equal(new[] { "SnapshotStarted", "SnapshotStarted", "SnapshotCompleted False", "ListRequestStarted", "ListReceived" }, Events);
        }
    }
}
