using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.Serialization;
using MagHubShared.SessionSyncState;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// A WebSocket that hands out the frames it was given, one per receive
    /// </summary>
    public class FramesWebSocket : WebSocket
    {
        readonly Queue<(byte[] bytes, WebSocketMessageType type, bool end)> _frames = new Queue<(byte[], WebSocketMessageType, bool)>();

        public FramesWebSocket Frame(byte[] bytes, WebSocketMessageType type = WebSocketMessageType.Binary, bool end = true)
        {
            _frames.Enqueue((bytes, type, end));
            return this;
        }

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
        {
            var (bytes, type, end) = _frames.Dequeue();
            bytes.CopyTo(buffer.Array, buffer.Offset);
            return Task.FromResult(new WebSocketReceiveResult(bytes.Length, type, end));
        }

        public override WebSocketCloseStatus? CloseStatus => null;
        public override string CloseStatusDescription => null;
        public override WebSocketState State => WebSocketState.Open;
        public override string SubProtocol => null;
        public override void Abort() { }
        public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) => Task.CompletedTask;
        public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) => Task.CompletedTask;
        public override void Dispose() { }
        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public class MagHubConfigUrlTests
    {
        static readonly string Scheme = new Uri(MagHubConfigUrl.ENABLE_CONTROLLER_COMMAND).Scheme;
        static readonly string Link = Scheme + "://maghub/?mode=sentinel&id=ybndrfg8&key=ejkmcpqx&server=http://127.0.0.1:5081";

        [Fact]
        public void CreatedLinkParsesBack()
        {
            var servers = new[] { new Uri("http://127.0.0.1:5081/"), new Uri("https://hub.example.org:8443/agents") };
            var config = MagHubConfigUrl.Create(MagHubConfigMode.AutoSentinel, "ybndrfg8", "ejkmcpqx", servers);

            Assert.Equal(config.ToUri().OriginalString, config.ToString());
            Assert.True(MagHubConfigUrl.TryParse(config.ToString(), out var parsed));
            Assert.Equal(MagHubConfigMode.AutoSentinel, parsed.Mode);
            Assert.Equal(("ybndrfg8", "ejkmcpqx"), (parsed.UniqueID, parsed.SecurityKey));
            Assert.Equal(servers, parsed.MagHubServers);

            Assert.True(MagHubConfigUrl.TryParse(Link, out var single));
            Assert.Equal(new[] { new Uri("http://127.0.0.1:5081/") }, single.MagHubServers);
            Assert.DoesNotContain("addl_servers", single.ToString());
            Assert.Throws<ArgumentException>(() => MagHubConfigUrl.Create(MagHubConfigMode.Sentinel, "a", "b", new[] { new Uri("ftp://host/") }));
        }

        [Theory]
        [InlineData("http://maghub/?mode=sentinel&id=ybndrfg8&key=ejkmcpqx&server=http://127.0.0.1:5081")]
        [InlineData("{0}://hub/?mode=sentinel&id=ybndrfg8&key=ejkmcpqx&server=http://127.0.0.1:5081")]
        [InlineData("{0}://maghub/?mode=sentinel&id=ybndrfg8&server=http://127.0.0.1:5081")]
        [InlineData("{0}://maghub/?mode=other&id=ybndrfg8&key=ejkmcpqx&server=http://127.0.0.1:5081")]
        [InlineData("{0}://maghub/?mode=sentinel&id=ybndrfg0&key=ejkmcpqx&server=http://127.0.0.1:5081")]
        [InlineData("{0}://maghub/?mode=sentinel&id=ybndrfg8&key=ejkmcpqv&server=http://127.0.0.1:5081")]
        [InlineData("{0}://maghub/?mode=sentinel&id=ybndrfg8&key=ejkmcpqx&server=ftp://127.0.0.1:5081")]
        [InlineData("{0}://maghub/?mode=sentinel&id=ybndrfg8ejkm&key=&server=http://127.0.0.1:5081")]
        [InlineData("")]
        public void TryParseRefusesBadLinks(string link)
        {
            Assert.False(MagHubConfigUrl.TryParse(string.Format(link, Scheme), out var config));
            Assert.Null(config);
        }

        [Fact]
        public void TryParseSkipsServersThatAreNotHttp()
        {
            Assert.True(MagHubConfigUrl.TryParse(Scheme + "://maghub/?mode=magneto&id=YBNDRFG8&key=ejkmcpqx&server=ftp://a&addl_servers=ws://b;https://c", out var config));
            Assert.Equal(new[] { new Uri("https://c/") }, config.MagHubServers);
            Assert.Equal("ybndrfg8", config.UniqueID);
        }

        [Fact]
        public void EqualLinksCompareEqual()
        {
            MagHubConfigUrl.TryParse(Link, out var a);
            MagHubConfigUrl.TryParse(Link.ToUpperInvariant(), out var b);
            MagHubConfigUrl.TryParse(Link.Replace("5081", "5082"), out var c);

            Assert.True(a.Equals(b));
            Assert.True(a == b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.True(a != c);
            Assert.False(a == null);
            Assert.True((MagHubConfigUrl)null == null);
        }

        [Fact]
        public void MagnetoLinksAndTheActivationCommandAreRecognised()
        {
            Assert.True(MagHubConfigUrl.IsMagnetoConfigOrActivationUrl(Link.Replace("sentinel", "magneto")));
            Assert.True(MagHubConfigUrl.IsMagnetoConfigOrActivationUrl(Link.Replace("sentinel", "magneto") + "&flag"));
            Assert.True(MagHubConfigUrl.IsMagnetoConfigOrActivationUrl(MagHubConfigUrl.ENABLE_CONTROLLER_COMMAND + "?x=1"));
            Assert.False(MagHubConfigUrl.IsMagnetoConfigOrActivationUrl(Link));
            Assert.False(MagHubConfigUrl.IsMagnetoConfigOrActivationUrl(MagHubConfigUrl.ENABLE_CONTROLLER_COMMAND.ToUpperInvariant()));
        }
    }

    public class MagHubMessagingTests
    {
        [Fact]
        public void TypeMappingMapsEachMessageBothWays()
        {
            var header = TypeMapping.GetMessageTypeIDs<HeartbeatMessage>();
            Assert.Equal((MagHubMessageRootType.HubMessage, (byte)13), (header.RootType, header.SubType));
            Assert.Equal(typeof(CloseMessage), TypeMapping.GetMessageType(MagHubMessageRootType.MagnetoMessage, 4));
            Assert.Equal(typeof(HeartbeatPongMessage), TypeMapping.GetMessageType(MagHubMessageRootType.SentinelMessage, 22));
            foreach (var entry in TypeMapping.ReverseMessageTypeTree)
                Assert.Equal(entry.Key, TypeMapping.GetMessageType(entry.Value.RootType, entry.Value.SubType));
            Assert.Null(TypeMapping.GetMessageDataType(MagHubMessageRootType.MagnetoMessage, 4));
            Assert.Throws<KeyNotFoundException>(() => TypeMapping.GetMessageType(MagHubMessageRootType.HubMessage, 200));
        }

        [Fact]
        public void SerializerPacksByRuntimeTypeOrGivenType()
        {
            var serializer = Serializer.Instance;
            var message = new CloseMessage { SentinelID = 3, SessionID = 4, Options = 5 };

            var byRuntime = serializer.Unpack<CloseMessage>(serializer.Pack(message));
            var byType = (CloseMessage)serializer.Unpack(typeof(CloseMessage), serializer.Pack(typeof(CloseMessage), message));
            var fromStream = serializer.Unpack<CloseMessage>(new MemoryStream(serializer.Pack(message)));

            foreach (var copy in new[] { byRuntime, byType, fromStream })
                Assert.Equal((3L, 4L, 5), (copy.SentinelID, copy.SessionID, copy.Options));
            Assert.Null(serializer.Pack(null));
            Assert.Null(serializer.Pack(typeof(CloseMessage), null));
            Assert.Null(serializer.Unpack<CloseMessage>((byte[])null));
        }

        [Fact]
        public void BothSerializersKeepEveryMember()
        {
            // the member-attribute serializer; on net10.0 only its reflection-based flavor runs, which it keeps internal
            var context = new MsgPack.Serialization.SerializationContext();
            var flavor = typeof(MsgPack.Serialization.SerializationContext).GetProperty("EmitterFlavor", BindingFlags.NonPublic | BindingFlags.Instance);
            flavor.SetValue(context, Enum.Parse(flavor.PropertyType, "ReflectionBased"));
            var details = new ClientDetailsMessage { UniqueID = "u", Version = "2.0", ServiceRunning = true, MachineID = "m", MachineName = "box", ClientDetails = "{}" };
            var byMembers = context.GetSerializer<ClientDetailsMessage>();
            var copy = byMembers.UnpackSingleObject(byMembers.PackSingleObject(details));
            Assert.Equal(("u", "2.0", true, "m", "box", "{}"), (copy.UniqueID, copy.Version, copy.ServiceRunning, copy.MachineID, copy.MachineName, copy.ClientDetails));

            var accepted = new LndRequestAcceptedMessage { SentinelID = 3, RequestGuid = "g", MagnetoUniqueID = "mu" };
            var read = Serializer.Instance.Unpack<LndRequestAcceptedMessage>(context.GetSerializer<LndRequestAcceptedMessage>().PackSingleObject(accepted));
            Assert.Equal((3L, "g", "mu"), (read.SentinelID, read.RequestGuid, read.MagnetoUniqueID));
        }

        [Fact]
        public async Task WebSocketReadsJoinFramesAndSkipTheOtherKind()
        {
            byte[] packed = Serializer.Instance.Pack(new HeartbeatPongMessage { UnixTimestampInMS = 42 });
            byte[] head = packed.Take(2).ToArray(), tail = packed.Skip(2).ToArray();

            var (_, pong) = await new FramesWebSocket().Frame(head, end: false).Frame(tail).ReceiveAsync<HeartbeatPongMessage>(Serializer.Instance);
            Assert.Equal(42, pong.UnixTimestampInMS);
            var (result, none) = await new FramesWebSocket().Frame(new byte[0], WebSocketMessageType.Close).ReceiveAsync<HeartbeatPongMessage>(Serializer.Instance);
            Assert.Equal(WebSocketMessageType.Close, result.MessageType);
            Assert.Null(none);

            var (_, stream) = await new FramesWebSocket().Frame(head, end: false).Frame(tail).ReceiveMemoryStreamAsync();
            Assert.Equal(packed, stream.ToArray());
            var (_, single) = await new FramesWebSocket().Frame(packed).ReceiveMemoryStreamAsync();
            Assert.Equal(packed, single.ToArray());
            Assert.Null((await new FramesWebSocket().Frame(new byte[1], WebSocketMessageType.Text).ReceiveMemoryStreamAsync()).Item2);

            var (_, joined) = await new FramesWebSocket().Frame(head, end: false).Frame(tail).ReceiveBinaryMessageAsync();
            Assert.Equal(packed, joined.ToArray());
            Assert.Null((await new FramesWebSocket().Frame(new byte[1], WebSocketMessageType.Text).ReceiveBinaryMessageAsync()).Item2.Array);

            byte[] text = Encoding.UTF8.GetBytes("né");
            var (_, decoded) = await new FramesWebSocket().Frame(text.Take(2).ToArray(), WebSocketMessageType.Text, false).Frame(text.Skip(2).ToArray(), WebSocketMessageType.Text).ReceiveStringMessageAsync();
            Assert.Equal("né", decoded);
            Assert.Null((await new FramesWebSocket().Frame(text, WebSocketMessageType.Binary).ReceiveStringMessageAsync()).Item2);
        }
    }

    public class SessionSyncStateTests
    {
        static SentinelSessionSyncState State(long host, long route, long sample, long comment, long bundle) => new SentinelSessionSyncState
        {
            LastHostUpdateID = host, LastRouteID = route, LastSampleSetID = sample, LastCommentUpdateID = comment, LastExceptionBundleID = bundle
        };

        [Fact]
        public void PropertiesFollowTheDataType()
        {
            var state = new MagnetoSessionSyncState();
            var types = new[] { SessionDataType.Host, SessionDataType.Route, SessionDataType.SampleSet, SessionDataType.CommentUpdate, SessionDataType.ExceptionBundle };
            for (int i = 0; i < types.Length; i++)
                state.SetProp(types[i], i + 10);

            Assert.Equal((10L, 11L, 12L, 13L, 14L), (state.LastHostUpdateID, state.LastRouteID, state.LastSampleSetID, state.LastCommentUpdateID, state.LastExceptionBundleID));
            Assert.Equal(types.Select((t, i) => (long)i + 10), types.Select(t => state.GetProp(t)));
            Assert.Throws<ArgumentException>(() => state.GetProp((SessionDataType)99));
            Assert.Throws<ArgumentException>(() => state.SetProp((SessionDataType)99, 1));
        }

        [Fact]
        public void ComparisonsLookAtTheirOwnIds()
        {
            var state = State(1, 2, 3, 4, 5);
            Assert.True(state.IsSyncedWith(State(1, 2, 3, 4, 5)));
            Assert.False(state.IsSyncedWith(State(1, 2, 3, 4, 6)));
            Assert.True(state.IsTraceDataSyncedWith(State(1, 2, 3, 9, 9)));
            Assert.False(state.IsTraceDataSyncedWith(State(1, 2, 4, 4, 5)));
            Assert.True(State(1, 5, 2, 4, 5).IsBehind(State(1, 4, 3, 4, 5)));
            Assert.True(state.IsBehind(State(1, 2, 3, 4, 6)));
            Assert.False(state.IsBehind(State(1, 2, 3, 4, 5)));
        }

        [Fact]
        public void DataTypesMapToTheirClassesBothWays()
        {
            foreach (SessionDataType type in Enum.GetValues(typeof(SessionDataType)))
                Assert.Equal(type, SessionDataTypeMapping.GetSessionDataType(SessionDataTypeMapping.GetTypeForSessionData(type)));
            Assert.Equal(SessionDataType.Route, SessionDataTypeMapping.GetSessionDataType<RouteMessageData>());
            Assert.Equal(SessionDataType.CommentUpdate, SessionDataTypeMapping.GetSessionDataType(new CommentMessageData()));
            Assert.Throws<ArgumentException>(() => SessionDataTypeMapping.GetSessionDataType(typeof(string)));
            Assert.Throws<ArgumentException>(() => SessionDataTypeMapping.GetTypeForSessionData((SessionDataType)99));
        }

        [Fact]
        public void BatchUpdateTakesEachArrayByItsType()
        {
            var batch = new BatchUpdateMessage();
            var samples = new[] { new SampleSetMessageData { ObjectID = 1 } };
            batch.SetDataProp(samples);
            batch.SetDataProp(new ISentinelMessageIncrementingData[] { new HostMessageData { ObjectID = 2 } }, SessionDataType.Host);

            Assert.Same(samples, batch.NewSampleSets);
            Assert.Equal(2, Assert.Single(batch.HostUpdates).ObjectID);
            Assert.Throws<ArgumentException>(() => batch.SetDataProp(new ISentinelMessageIncrementingData[0]));
            Assert.Throws<InvalidCastException>(() => batch.SetDataProp(new ISentinelMessageIncrementingData[] { new RouteMessageData() }, SessionDataType.Host));
        }

        [Fact]
        public void ChunksAndClonesKeepTheirData()
        {
            var chunks = Enumerable.Range(1, 5).Select(i => new RouteMessageData { ObjectID = i }).ToList().ChunkSentinelTraceUpdateByObjectId(2);
            Assert.Equal(new[] { new[] { 1L, 2L }, new[] { 3L, 4L }, new[] { 5L } }, chunks.Select(c => c.Select(r => r.ObjectID).ToArray()));
            Assert.Empty(new RouteMessageData[0].ChunkSentinelTraceUpdateByObjectId(2));

            var sentinel = State(1, 2, 3, 4, 5);
            sentinel.SessionUniqueID = "s";
            var sentinelCopy = sentinel.Clone();
            sentinel.LastRouteID = 9;
            Assert.Equal((2L, "s"), (sentinelCopy.LastRouteID, sentinelCopy.SessionUniqueID));

            var magneto = new MagnetoSessionSyncState { SessionID = 7 };
            var magnetoCopy = magneto.Clone();
            magneto.SessionID = 8;
            Assert.Equal(7, magnetoCopy.SessionID);
        }
    }

    public class MagHubHelpersTests
    {
        [Fact]
        public void PaginatedListCountsPages()
        {
            var first = PaginatedList<int>.Create(45, new[] { 1, 2 }, 1, 10);
            Assert.Equal((5, false, true), (first.TotalPages, first.HasPreviousPage, first.HasNextPage));
            var last = new PaginatedList<int>(new[] { 9 }, 45, 5, 10);
            Assert.Equal((true, false), (last.HasPreviousPage, last.HasNextPage));
            Assert.Equal(new[] { 9 }, last);
        }

        [Fact]
        public async Task StatsBucketKeepsOneBucketPerPeriod()
        {
            var stats = new StatsBucket();
            StatsBucket bucket;
            // on a machine whose clock is not on UTC
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT-5");
            TimeZoneInfo.ClearCachedData();
            try
            {
                bucket = stats.GetCurrentBucket();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
            Assert.Same(bucket, stats.GetCurrentBucket());
            Assert.Single(stats.statBuckets);
            Assert.Equal(0, bucket.BucketTime.Ticks % TimeSpan.FromMinutes(1).Ticks);
            Assert.InRange(DateTime.UtcNow - bucket.BucketTime, TimeSpan.Zero, TimeSpan.FromMinutes(1));

            bucket.SetStat("sent", 4);
            bucket.SetStat("sent", 5);
            Assert.Equal(5, bucket.GetStat("sent"));
            Assert.Equal(0, bucket.GetStat("missing"));

            // threads that share the current bucket
            await Waits.Within(Task.Run(() => Parallel.For(0, 4, t => { for (int i = 0; i < 20000; i++) bucket.SetStat(t + ":" + i, i); })));
            Assert.Equal(80000, Enumerable.Range(0, 4).Sum(t => Enumerable.Range(0, 20000).Count(i => bucket.GetStat(t + ":" + i) == i)));
        }

        [Fact]
        public void SetQueryEscapesValues()
        {
            var builder = new UriBuilder("http", "host");
            builder.SetQuery(new { a = 1, b = "x y" });
            Assert.Equal("?a=1&b=x%20y", builder.Uri.Query);
            builder.SetQuery(new Dictionary<string, string> { { "id", "a&b" } });
            Assert.Equal("?id=a%26b", builder.Uri.Query);
        }

        [Fact]
        public void NotificationSourceIsFoundByNameAnyCase()
        {
            Assert.Same(NotificationSource.CloudConnectAccount, NotificationSource.FromString("cloudconnectACCOUNT"));
            Assert.Equal(3, NotificationSource.FromString("Session").GetValue());
            Assert.Null(NotificationSource.FromString("nothing"));
        }

        [Fact]
        public void SubscribeHandleExceptionsKeepsTheSubscription()
        {
            var errors = new List<string>();
            var seen = new List<int>();
            var source = new Subject<int>();
            using (source.SubscribeHandleExceptions(i => { if (i == 1) throw new Exception("one"); seen.Add(i); }, e => errors.Add(e.Message)))
            {
                source.OnNext(1);
                source.OnNext(2);
            }
            Assert.Equal(new[] { 2 }, seen);
            Assert.Equal(new[] { "one" }, errors);

            var observer = new Subject<int>();
            observer.Subscribe(i => throw new Exception("next"), e => throw new Exception("error"));
            var other = new Subject<int>();
            other.SubscribeHandleExceptions(observer, e => errors.Add(e.Message));
            other.OnNext(1);
            other.OnError(new Exception("source"));
            Assert.Equal(new[] { "one", "next", "error" }, errors);
        }

        [Fact]
        public void DisposableMultiLinkDisposesInOrderAndSkipsNulls()
        {
            var order = new List<int>();
            new DisposableMultiLink(System.Reactive.Disposables.Disposable.Create(() => order.Add(1)), null, System.Reactive.Disposables.Disposable.Create(() => order.Add(2))).Dispose();
            Assert.Equal(new[] { 1, 2 }, order);
        }

        [Fact]
        public void SmallRulesHold()
        {
            Assert.True(SidekickSpecialNameLookupOptions.IsSidekickTarget(SidekickSpecialNameLookupOptions.GetGatewayIP));
            Assert.False(SidekickSpecialNameLookupOptions.IsSidekickTarget(SidekickSpecialNameLookupOptions.SystemGoogleDNS));
            Assert.False(SidekickSpecialNameLookupOptions.IsSidekickTarget(null));

            Assert.Equal("close session", MagnetoMessageUtil.GetMessageDescription(new CloseMessage()));
            Assert.Null(MagnetoMessageUtil.GetMessageDescription(new RegisteredSessionsMessage()));

            var rejection = ClientRejectionMessage.TryDeserializeJson("{\"Reason\":\"GoingOnHold\",\"Message\":\"later\"}");
            Assert.Equal((StreamConnectionResult.GoingOnHold, "later"), (rejection.Reason, rejection.Message));
            Assert.Null(ClientRejectionMessage.TryDeserializeJson("not json"));
            Assert.Null(ClientRejectionMessage.TryDeserializeJson(null));
        }
    }
}
