using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.Enums;
using RenneVik.PushMessage.Example;
using RenneVik.PushMessage.Service;
using Xunit;

namespace RenneVik.PushMessage.Huawei.Tests
{
    /// <summary>
    /// Starts the HMS stand-in on a free 127.0.0.1 port for the whole class.
    /// </summary>
    public sealed class HmsServer : IAsyncLifetime
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port. These credentials match the ones Run writes into
        /// Push:HMSPush, so token requests succeed unless a test changes them.
        /// </summary>
        public WebApplication App { get; } = HmsPushServer.Create(
            ["--urls=http://127.0.0.1:0", "--HmsPush:ClientId=test-client", "--HmsPush:ClientSecret=test-secret"]);

        public string Address => App.Urls.First();

        public Task InitializeAsync() => App.StartAsync();

        public async Task DisposeAsync() => await App.DisposeAsync();
    }

    public class PushServiceTests(HmsServer hms) : IClassFixture<HmsServer>
    {
        /// <summary>
        /// Being expression-bodied, this builds a new message on every use, so no test sees another
        /// test's changes.
        /// </summary>
        private static UnifiedPushMessage ToDevice => new() { DeviceToken = "device-1", Title = "Hello", Body = "World" };

        /// <summary>
        /// Runs a job through PushService as the example joins it, with settings that point at the stand-in.
        /// </summary>
        private async Task<PushResult> Run(Func<IPushService, Task<PushResult>> job,
            Action<Dictionary<string, string?>>? change = null, Action<IServiceCollection>? services = null)
        {
            // This is the baseline every test starts from. TokenUrl and HttpRemote:BaseAddress
            // both point at the fixture, and the HttpRemote stub prefers HttpRemote:BaseAddress
            // over any [BaseAddress] attribute.
            var settings = new Dictionary<string, string?>
            {
                ["Push:HMSPush:Enabled"] = "true",
                ["Push:HMSPush:ClientId"] = "test-client",
                ["Push:HMSPush:ClientSecret"] = "test-secret",
                ["Push:HMSPush:TokenUrl"] = hms.Address + "/oauth2/v3/token",
                ["Push:HMSPush:ProjectId"] = "project-1",
                ["HttpRemote:BaseAddress"] = hms.Address
            };
            // The hook runs before the configuration is built, so a removed key is absent rather
            // than empty.
            change?.Invoke(settings);
            var collection = new ServiceCollection().AddHuaweiPush(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
            // This hook runs after AddHuaweiPush, so it can add to the HttpClient defaults that
            // registration created.
            services?.Invoke(collection);
            await using var provider = collection.BuildServiceProvider();
            using var scope = provider.CreateScope();
            return await job(scope.ServiceProvider.GetRequiredService<IPushService>());
        }

        private static void AssertSent(PushResult result)
        {
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(JsonNode.Parse(result.RawResponse!)!["requestId"]!.GetValue<string>(), result.MessageId);
            Assert.False(string.IsNullOrEmpty(result.MessageId));
        }

        [Fact]
        public async Task SendsToOneDeviceAndToATokenList()
        {
            var single = await Run(push => push.SendAsync(ToDevice));
            AssertSent(single);
            Assert.Equal("device-1", single.DeviceToken);

            AssertSent(await Run(push => push.SendAsync(new UnifiedPushMessage { DeviceTokens = ["a", "b"], Title = "Many" })));
        }

        [Fact]
        public async Task SendsToATopic()
        {
            AssertSent(await Run(push => push.SendTopicAsync(new UnifiedPushMessage { Topic = "news", Title = "Topic" })));
        }

        [Fact]
        public async Task BroadcastIsUnsupported()
        {
            // Broadcast gives UNSUPPORTED_PLATFORM even for a message that SendAsync delivers.
            var result = await Run(push => push.SendBroadcastAsync(ToDevice));
            Assert.False(result.Success);
            Assert.Equal("UNSUPPORTED_PLATFORM", result.ErrorCode);
        }

        [Fact]
        public async Task DisabledOrMissingSettingsAreServiceDisabled()
        {
            var disabled = await Run(push => push.SendAsync(ToDevice), s => s["Push:HMSPush:Enabled"] = "false");
            Assert.Equal("SERVICE_DISABLED", disabled.ErrorCode);

            var missing = await Run(push => push.SendTopicAsync(new UnifiedPushMessage { Topic = "news" }),
                s => { foreach (var key in s.Keys.Where(k => k.StartsWith("Push:")).ToList()) s.Remove(key); });
            Assert.Equal("SERVICE_DISABLED", missing.ErrorCode);
        }

        [Fact]
        public async Task MissingOrRefusedCredentialsAreAuthFailed()
        {
            var noClient = await Run(push => push.SendAsync(ToDevice), s => s.Remove("Push:HMSPush:ClientId"));
            Assert.Equal("AUTH_FAILED", noClient.ErrorCode);

            var refused = await Run(push => push.SendTopicAsync(new UnifiedPushMessage { Topic = "news" }),
                s => s["Push:HMSPush:ClientSecret"] = "wrong");
            Assert.Equal("AUTH_FAILED", refused.ErrorCode);
        }

        [Fact]
        public async Task MissingTopicOrTargetIsRejected()
        {
            // ToDevice has no Topic, so SendTopicAsync must refuse it. A message with no token of
            // any kind must end as HMS_ERROR.
            Assert.Equal("INVALID_TOPIC", (await Run(push => push.SendTopicAsync(ToDevice))).ErrorCode);
            Assert.Equal("HMS_ERROR", (await Run(push => push.SendAsync(new UnifiedPushMessage { Title = "Nobody" }))).ErrorCode);
        }

        [Fact]
        public async Task RefusedPushesAreFailures()
        {
            // A base address under a path the stand-in does not serve gives 404.
            var notFound = await Run(push => push.SendAsync(ToDevice), s => s["HttpRemote:BaseAddress"] = hms.Address + "/nowhere");
            Assert.False(notFound.Success);
            // NotFound is the HttpStatusCode name for 404.
            Assert.Equal("NotFound", notFound.ErrorCode);

            // A blank token in the list gives 200 with code 80100000.
            var partial = await Run(push => push.SendAsync(new UnifiedPushMessage { DeviceTokens = ["a", " "] }));
            Assert.False(partial.Success);
            Assert.Equal("80100000", partial.ErrorCode);
        }

        [Fact]
        public async Task BodyFollowsTypeAndPriority()
        {
            var bodies = new List<string>();
            // ConfigureHttpClientDefaults adds the capturing handler to every client the factory
            // creates, including the one the HttpRemote proxy gets from CreateClient().
            void Capture(IServiceCollection services) =>
                services.ConfigureHttpClientDefaults(builder => builder.AddHttpMessageHandler(() => new CaptureHandler(bodies)));

            AssertSent(await Run(push => push.SendAsync(new UnifiedPushMessage
            {
                DeviceToken = "device-1", MessageType = PushMessageType.Data, Priority = 1, Badge = 2, CustomData = new() { ["k"] = "v" }
            }), services: Capture));
            AssertSent(await Run(push => push.SendAsync(ToDevice), services: Capture));

            // The test reads bodies[0] and bodies[1] as the push bodies of the first and second
            // run, in that order.
            var data = JsonNode.Parse(bodies[0])!["message"]!;
            // The Data message with Priority 1 must have no notification at either level, urgency
            // HIGH, apns-priority "10", collapse_key -1 and content-available 1.
            Assert.Null(data["notification"]);
            Assert.Null(data["android"]!["notification"]);
            Assert.Equal("HIGH", data["android"]!["urgency"]!.GetValue<string>());
            Assert.Equal(-1, data["android"]!["collapse_key"]!.GetValue<int>());
            Assert.Equal("10", data["apns"]!["headers"]!["apns-priority"]!.GetValue<string>());
            Assert.Equal(1, data["apns"]!["payload"]!["aps"]!["content-available"]!.GetValue<int>());

            // ToDevice is a Notification message (the default type) with Priority 0, so it keeps
            // its title and gets urgency NORMAL and apns-priority "5".
            var notification = JsonNode.Parse(bodies[1])!["message"]!;
            Assert.Equal("Hello", notification["notification"]!["title"]!.GetValue<string>());
            Assert.Equal("NORMAL", notification["android"]!["urgency"]!.GetValue<string>());
            Assert.Equal("5", notification["apns"]!["headers"]!["apns-priority"]!.GetValue<string>());
        }

        private sealed class CaptureHandler(List<string> bodies) : DelegatingHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
                return await base.SendAsync(request, cancellationToken);
            }
        }
    }
}
