// Connects to user@host[:port] with a private key file, as a UI would: it shows the host key's
// fingerprint and trusts it when asked, sends one command to the shell and prints the answer.
using System.Text;
using Cyrifen.Core;
using Cyrifen.Core.Profiles;
using Cyrifen.Core.Security;
using Cyrifen.Core.Ssh;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: QuickStart user@host[:port] <private-key-file> [command]");
    return 2;
}

var command = args.Length > 2 ? args[2] : "uname -a";
using var runtime = CyrifenRuntime.Open(Directory.CreateTempSubdirectory("cyrifen-quickstart-").FullName, new MemoryMasterKeyStore());
var target = QuickConnect.Parse(args[0], Environment.UserName);
var request = new ConnectRequest
{
    Host = target.Hostname, Port = target.Port, Username = target.Username,
    Auth = AuthMethod.PrivateKey, PrivateKey = File.ReadAllBytes(args[1]),
};

var result = await runtime.Ssh.ConnectAsync(request);
if (result.HostKeyDecision == HostKeyDecision.Unknown)
{
    Console.WriteLine($"Host key {result.PresentedKey!.KeyType} SHA256:{result.PresentedKey.Sha256Fingerprint} (trusting it)");
    runtime.Profiles.TrustHostKey(result.PresentedKey);
    result = await runtime.Ssh.ConnectAsync(request);
}

if (!result.Connected)
{
    Console.Error.WriteLine($"{result.Error?.Code}: {result.Error?.Message}");
    return 1;
}

var output = new StringBuilder();
runtime.Ssh.Output += (_, bytes) => { lock (output) output.Append(Encoding.UTF8.GetString(bytes)); };
// The marker is computed by the shell, so the echoed input line does not count as the end.
runtime.Ssh.Write(result.SessionId!, $"{command}; echo quickstart-$((6*7))-done\n");
for (var i = 0; i < 100 && !Done(); i++) await Task.Delay(100);
lock (output) Console.WriteLine(output.ToString());
return 0;

bool Done() { lock (output) return output.ToString().Contains("quickstart-42-done"); }
