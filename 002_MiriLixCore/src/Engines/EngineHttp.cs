/*
 * Wraps an HttpClient bound to a validated loopback engine endpoint. JsonAsync sends a request and
 * parses the reply as a JSON object read under a byte cap. DownloadAsync streams a response into a
 * new file capped at 16 GiB. The instance owns the client and releases it in Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
namespace MiriLix.Core.Engines;
internal sealed class EngineHttp:IDisposable {
    private readonly HttpClient client;
    /// <summary>
    /// The constructor always sets BaseAddress, so the null-forgiving operator holds.
    /// </summary>
    internal int Port=>client.BaseAddress!.Port;
    internal EngineHttp(Uri endpoint,HttpMessageHandler? handler=null){
        // Only plain http to a literal loopback IP with a root path and no query or user info is
        // accepted. A host name such as "localhost" fails TryParse and is rejected.
        if(endpoint.Scheme!="http"||!IPAddress.TryParse(endpoint.Host,out var ip)||!IPAddress.IsLoopback(ip)||endpoint.AbsolutePath!="/"||endpoint.Query.Length!=0||endpoint.UserInfo.Length!=0)throw new StudioException("ENGINE_ENDPOINT_INVALID","引擎連線必須是受管理的 loopback 位址。");
        // The default handler turns off redirects and proxies so requests stay on the loopback
        // address. A handler that is passed in replaces these settings.
        client=new(handler??new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false}){BaseAddress=endpoint,Timeout=TimeSpan.FromHours(1)};
    }
    internal async Task<JsonObject> JsonAsync(HttpMethod method,string route,JsonNode? body,CancellationToken token,int limit=16*1024*1024){
        using var request=new HttpRequestMessage(method,route){Content=body is null?null:JsonContent.Create(body)};
        // Reading only the headers first leaves the body to ReadLimitedAsync, which enforces the
        // size cap.
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
        response.EnsureSuccessStatusCode();using var stream=await response.Content.ReadAsStreamAsync(token);
        var content=await ReadLimitedAsync(stream,limit,token);
        // Valid JSON that is an array or a scalar is rejected here, while malformed JSON throws
        // from Parse.
        return JsonNode.Parse(content)as JsonObject??throw new StudioException("ENGINE_PROTOCOL_INVALID","引擎回應不是 JSON object。");
    }
    internal async Task DownloadAsync(string route,string output,CancellationToken token){
        using var response=await client.GetAsync(route,HttpCompletionOption.ResponseHeadersRead,token);
        response.EnsureSuccessStatusCode();
        using var source=await response.Content.ReadAsStreamAsync(token);
        // CreateNew throws if the output path already exists.
        using var target=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        var buffer=new byte[128*1024];long total=0;int count;
        while((count=await source.ReadAsync(buffer,token))>0){
            // The running total is checked before each write, so no more than 16 GiB reaches disk.
            total+=count;if(total>16L*1024*1024*1024)throw new StudioException("OUTPUT_TOO_LARGE","引擎輸出超過限制。");
            await target.WriteAsync(buffer.AsMemory(0,count),token);
        }
    }
    internal static async Task<byte[]> ReadLimitedAsync(Stream source,int limit,CancellationToken token){
        using var output=new MemoryStream();var buffer=new byte[8192];int count;
        while((count=await source.ReadAsync(buffer,token))>0){
            // A body that exactly fills the limit passes. With a limit of 10, 8 bytes held and 3
            // more read, the total of 11 throws.
            if(output.Length+count>limit)throw new StudioException("ENGINE_PROTOCOL_INVALID","引擎回應超過大小限制。");
            output.Write(buffer,0,count);
        }
        return output.ToArray();
    }
    public void Dispose()=>client.Dispose();
}
