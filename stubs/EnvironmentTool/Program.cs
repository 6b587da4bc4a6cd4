// Stand-in for the game server's settings helper, which is outside this repository. The runtime
// runs it through a pinned .NET host (EnvironmentTool.cs) and asks it for the server's checksum of
// a settings file: "hash" reads the bytes on standard input and prints {"value":"<16 uppercase
// hex>"}, here the XxHash64 of those bytes. Any other operation fails with exit code 2.
using System.IO.Hashing;

if (args is not ["hash"]) { Console.Error.WriteLine("usage: EnvironmentTool hash < bytes"); return 2; }
using var input = new MemoryStream();
Console.OpenStandardInput().CopyTo(input);
Console.Out.Write($"{{\"value\":\"{Convert.ToHexString(XxHash64.Hash(input.ToArray()))}\"}}");
return 0;
