/*
 * Hosts a Model Context Protocol endpoint on loopback that exposes file and PowerShell task tools
 * to a client. StartAsync builds a minimal Kestrel host, registers the supplied FileService and
 * TaskManager as singletons, and maps the tools from BridgeTools under /mcp. A middleware gate
 * runs before every MCP request and checks, in order, the quiesce flag, the Host and Origin
 * headers, and the bearer token. Callers should call Quiesce to refuse new requests, then
 * DisposeAsync to stop the host.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using McpBridge.Core;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.ComponentModel;

namespace McpBridge.Server;

public sealed class BridgeServer:IAsyncDisposable
{
    const string Instructions="MCP Bridge works on the user's real Windows PC with current-user permissions. For absolute Windows paths on any drive letter, prefer its file tools: list_directory for folders, read_file for text, search for discovery. Use create_directory, write_file and edit_file for file changes; shell commands are unnecessary for these operations. Preserve the user's path, spaces and Unicode; do not substitute a client workspace path. A workspace error does not establish host-path availability: these are separate environments. If authorized, check the original path with Bridge; report Bridge errors without bypassing permissions. run_command returns a task ID: use get_task for actual output, state and exit code; use stop_task to stop owned tasks. Respect client approvals; never claim success without actual results.";
    /// <summary>
    /// quiescing is 0 or 1 and is read and written atomically; nothing in this class sets it back
    /// to 0.
    /// </summary>
    readonly WebApplication app;int quiescing;
    public int Port{get;}
    public string Url=>$"http://127.0.0.1:{Port}/mcp";
    /// <summary>
    /// Port is the bound port, which differs from the requested one when 0 was passed.
    /// </summary>
    BridgeServer(WebApplication app,int port)=>(this.app,Port)=(app,port);
    public static async Task<BridgeServer> StartAsync(int port,string token,FileService files,TaskManager tasks,CancellationToken cancellation=default)
    {
        var b=WebApplication.CreateSlimBuilder(new WebApplicationOptions{Args=[],ApplicationName=typeof(BridgeServer).Assembly.FullName});
        b.Logging.ClearProviders();
        // Only HTTP/1 on IPv4 loopback is served; request bodies are capped at 2097152 bytes (2
        // MiB), and header and keep-alive timeouts limit idle connections.
        b.WebHost.ConfigureKestrel(k=>{k.Listen(System.Net.IPAddress.Loopback,port,o=>o.Protocols=HttpProtocols.Http1);k.Limits.MaxRequestBodySize=2097152;k.Limits.RequestHeadersTimeout=TimeSpan.FromSeconds(10);k.Limits.KeepAliveTimeout=TimeSpan.FromMinutes(2);});
        b.Services.AddSingleton(files);b.Services.AddSingleton(tasks);
        // In stateless mode no session is kept between requests, so each request to /mcp stands
        // alone.
        b.Services.AddMcpServer(o=>o.ServerInstructions=Instructions).WithHttpTransport(o=>o.SessionMode=HttpServerSessionMode.Stateless).WithTools<BridgeTools>();
        var app=b.Build();
        // Both sides are hashed to 32 bytes so FixedTimeEquals always compares equal lengths,
        // whatever the header length.
        var expected=SHA256.HashData(Encoding.UTF8.GetBytes("Bearer "+token));BridgeServer? instance=null;
        app.Use(async(context,next)=>{
            // instance is still null until StartAsync returns, so this check takes effect only
            // after startup; once set, every request is answered with 503.
            if(instance!=null&&Volatile.Read(ref instance.quiescing)!=0){context.Response.StatusCode=StatusCodes.Status503ServiceUnavailable;return;}
            string local=$"127.0.0.1:{context.Connection.LocalPort}";
            if(!string.Equals(context.Request.Host.Value,local,StringComparison.Ordinal)||context.Request.Headers.TryGetValue("Origin",out var origin)&&origin.ToString()!="http://"+local){context.Response.StatusCode=StatusCodes.Status403Forbidden;return;}
            string authorization=context.Request.Headers.Authorization.ToString();
            // A header longer than 200 characters is rejected before hashing; a missing header
            // becomes an empty string and fails the hash comparison.
            if(authorization.Length>200||!CryptographicOperations.FixedTimeEquals(expected,SHA256.HashData(Encoding.UTF8.GetBytes(authorization)))){context.Response.StatusCode=StatusCodes.Status401Unauthorized;return;}
            await next(context);
        });
        app.MapMcp("/mcp");
        // If startup fails, the host is disposed before the exception is rethrown.
        try{await app.StartAsync(cancellation);}catch{await app.DisposeAsync();throw;}
        int actual=port==0?new Uri(app.Urls.Single()).Port:port;
        instance=new BridgeServer(app,actual);
        return instance;
    }
    /// <summary>
    /// Blocks new requests through the middleware without stopping the host.
    /// </summary>
    public void Quiesce()=>Interlocked.Exchange(ref quiescing,1);
    public async ValueTask DisposeAsync()
    {
        // Stopping is bounded to five seconds; disposal runs even if stopping throws or is
        // cancelled.
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try{await app.StopAsync(timeout.Token);}finally{await app.DisposeAsync();}
    }
}

[McpServerToolType]
public sealed partial class BridgeTools(FileService files,TaskManager tasks)
{
 /// <summary>
 /// Uses snake_case property names, so a property such as NextOffset would appear as next_offset
 /// wherever these options are applied.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower};
 /// <summary>
 /// Each tool passes its arguments unchanged to FileService or TaskManager through Result; the
 /// defaults, such as limit 100, apply when the client omits an argument.
 /// </summary>
 [McpServerTool(Name="list_directory"),Description("List a real local Windows folder by absolute path on any drive letter. Prefer this to workspace shell/ls/Get-ChildItem for folder inspection. Continue with cursor. Host access uses current-user permissions.")]
 public CallToolResult ListDirectory(string path,string? cursor=null,int limit=100)=>Result(()=>files.List(path,cursor,limit));
 [McpServerTool(Name="read_file"),Description("Read a real local Windows UTF-8 file by absolute path on any drive letter. Prefer this to workspace shell/cat/Get-Content. Returns checksum and next_offset; reuse checksum for later chunks and guarded edits.")]
 public CallToolResult ReadFile(string path,int offset=0,int limit=12000,string? checksum=null)=>Result(()=>files.Read(path,offset,limit,checksum));
 /// <summary>
 /// The request's cancellation token is passed to the search, so a cancelled call can end a long
 /// folder walk.
 /// </summary>
 [McpServerTool(Name="search"),Description("Search a real local Windows folder by absolute path. Literal case-insensitive query; mode: files or text. Continue with cursor; skips build folders and links.")]
 public CallToolResult Search(string path,string query,string mode="text",string? cursor=null,int limit=100,CancellationToken cancellationToken=default)=>Result(()=>files.Search(path,query,mode,cursor,limit,cancellationToken));
 [McpServerTool(Name="create_directory"),Description("Create a real local Windows folder by absolute path on any drive letter, including parents. Use instead of workspace shell/mkdir; preserve the requested path.")]
 public CallToolResult CreateDirectory(string path)=>Result(()=>files.CreateDirectory(path));
 /// <summary>
 /// When expected_checksum is null, no checksum is passed to Write.
 /// </summary>
 [McpServerTool(Name="write_file"),Description("Create a real local Windows UTF-8 file by absolute path. Overwrite requires expected_checksum from read_file.")]
 public CallToolResult WriteFile(string path,string text,string? expected_checksum=null)=>Result(()=>files.Write(path,text,expected_checksum));
 [McpServerTool(Name="edit_file"),Description("Edit a real local Windows file by absolute path. Replace exactly one expected fragment. Requires current checksum from read_file; mismatch leaves file unchanged.")]
 public CallToolResult EditFile(string path,string expected,string replacement,string checksum)=>Result(()=>files.Edit(path,expected,replacement,checksum));
 [McpServerTool(Name="run_command"),Description("Start noninteractive PowerShell on the real Windows PC in absolute cwd, outside the client's workspace sandbox. Returns task ID; poll get_task for results. Timeout 1–86400 seconds.")]
 public CallToolResult RunCommand(string command,string cwd,int timeout_seconds=600)=>Result(()=>tasks.Start(command,cwd,timeout_seconds));
 /// <summary>
 /// With no id, all retained tasks are listed; with an id, output from cursor is returned, capped
 /// at 24000 characters per call.
 /// </summary>
 [McpServerTool(Name="get_task"),Description("Retrieve MCP Bridge tasks started by run_command. No id: list retained tasks. With id: actual status, exit code, stdout/stderr chunks from cursor.")]
 public CallToolResult GetTask(string? id=null,long cursor=0)=>Result(()=>id==null?tasks.List():tasks.Get(id,cursor,maxCharacters:24000));
 [McpServerTool(Name="stop_task"),Description("Stop an MCP Bridge task started by run_command and its owned child processes. Poll get_task for final state.")]
 public CallToolResult StopTask(string id)=>Result(()=>tasks.Stop(id));
}
