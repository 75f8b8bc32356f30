// An agent's first step against the relay: from a create-session reply, the relay's address and
// the hello that opens the connection.
using System.Text.Json;
using Selnebex.Protocol;

if (args.Length != 3)
{
    Console.Error.WriteLine("Usage : <réponse create-session.json> <URL de l'API> <clé publique>");
    return 2;
}

var reply = JsonSerializer.Deserialize<CreateSupportSessionResponse>(File.ReadAllText(args[0]))!;
try
{
    Console.WriteLine(RelayUriBuilder.Build(new Uri(args[1]), reply.RelayPath));
    Console.WriteLine(JsonSerializer.Serialize(
        new RelayHello("hello", 1, "agent", reply.SessionId, reply.AgentToken, args[2])));
    return 0;
}
catch (SelnebexProtocolException exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}
