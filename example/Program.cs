/*
 * Reads a UnifiedPushMessage from the JSON file named in the second argument and sends it through
 * the same service graph the back end builds with AddHuaweiPush. The first argument picks the
 * send, topic or broadcast call, and the resulting PushResult is printed as indented JSON.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.PushMessage.Example;
using RenneVik.PushMessage.Service;

// Usage: dotnet run --project example -- send|topic|broadcast <message.json>
if (args.Length != 2 || args[0] is not ("send" or "topic" or "broadcast"))
{
    Console.Error.WriteLine("usage: send|topic|broadcast <message.json>");
    return 2;
}

// Environment variables are added after appsettings.json, so they override its keys.
var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddEnvironmentVariables()
    .Build();
// The enum converter lets a message file write MessageType as text such as "Data". The relaxed
// encoder keeps non-ASCII titles readable in the output instead of escaping them.
var json = new JsonSerializerOptions
{
    Converters = { new JsonStringEnumConverter() },
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    WriteIndented = true
};
var message = JsonSerializer.Deserialize<UnifiedPushMessage>(File.ReadAllText(args[1]), json)!;

using (var provider = new ServiceCollection().AddHuaweiPush(configuration).BuildServiceProvider())
using (var scope = provider.CreateScope())
{
    var push = scope.ServiceProvider.GetRequiredService<IPushService>();
    var result = args[0] switch
    {
        "send" => await push.SendAsync(message),
        "topic" => await push.SendTopicAsync(message),
        _ => await push.SendBroadcastAsync(message)
    };
    Console.WriteLine(JsonSerializer.Serialize(result, json));
}

return 0;
