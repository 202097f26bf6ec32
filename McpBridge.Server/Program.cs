using McpBridge.Core;
using McpBridge.Server;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

// Usage: McpBridge.Server [port]. Port 0 (the default) takes any free port. The token comes from
// MCP_BRIDGE_TOKEN, or a random one is made and printed.
var token=Environment.GetEnvironmentVariable("MCP_BRIDGE_TOKEN");bool made=string.IsNullOrEmpty(token);
if(made)token=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
var tasks=new TaskManager(new PowerShellLauncher(),(id,state)=>Console.Error.WriteLine($"{id} {state}"));
var server=await BridgeServer.StartAsync(args.Length>0?int.Parse(args[0]):0,token!,new FileService(),tasks);
Console.WriteLine(server.Url);if(made)Console.WriteLine(token);
var stop=new TaskCompletionSource();Action<PosixSignalContext> onSignal=c=>{c.Cancel=true;stop.TrySetResult();};
using var interrupt=PosixSignalRegistration.Create(PosixSignal.SIGINT,onSignal);
using var terminate=PosixSignalRegistration.Create(PosixSignal.SIGTERM,onSignal);
await stop.Task;
server.Quiesce();
try{await tasks.DisposeAsync();}finally{await server.DisposeAsync();}
