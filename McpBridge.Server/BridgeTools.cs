using ModelContextProtocol.Protocol;
using System.Text.Json;

namespace McpBridge.Server;

public sealed partial class BridgeTools
{
 // The value goes to the client as JSON text; a thrown exception's message (a code such as
 // file_missing) goes as an error result.
 static CallToolResult Result(Func<object> action)
 {
  try{return new(){Content=[new TextContentBlock{Text=JsonSerializer.Serialize(action(),Json)}]};}
  catch(Exception e){return new(){IsError=true,Content=[new TextContentBlock{Text=e.Message}]};}
 }
}
