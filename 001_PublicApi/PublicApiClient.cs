/*
 * Prepares and sends requests for operations described by the Contract document, attaching
 * device-signed proofs where the operation's authorization class needs them. PrepareBytesAsync
 * checks the route ID, query and body against the operation's spec. For signed classes it builds a
 * DeviceProof, hashes it with SHA-256 and has the injected signer sign that digest. SendAsync then
 * sends the PreparedRequest, checks the status, size and encoding, and validates the JSON response
 * against the declared schema before deserializing it. Requests must be prepared by a client using
 * the same configuration before they are sent.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calmenex.PublicApi;
/// <summary>
/// The signature returned must be 64 bytes. For D0 requests DeviceId must equal the DeviceProof
/// hash of the public key in the body.
/// </summary>
public interface IDeviceRequestSigner{string DeviceId{get;}ValueTask<byte[]> SignSha256Async(ApiConfiguration deployment,ReadOnlyMemory<byte> digest,CancellationToken cancellationToken);}
public sealed class PublicApiClient:IDisposable{
readonly ApiConfiguration config;readonly IDeviceRequestSigner? signer;readonly HttpClient http;readonly TimeProvider clock;
/// <summary>
/// Turning off redirects, cookies and decompression matches SendAsync, which rejects 3xx statuses
/// and any Content-Encoding. A testTransport replaces this handler, so these settings then come
/// from the test.
/// </summary>
public PublicApiClient(ApiConfiguration config,IDeviceRequestSigner? signer=null,HttpMessageHandler? testTransport=null,TimeProvider? clock=null){this.config=config;this.signer=signer;this.clock=clock ?? TimeProvider.System;var handler=testTransport ?? new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.None};http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(15)};}
/// <summary>
/// NoBody sends zero bytes, so it passes the later check that operations without a requestBody
/// carry no body.
/// </summary>
public ValueTask<PreparedRequest<TResponse>> PrepareAsync<TRequest,TResponse>(Operation<TRequest,TResponse> operation,TRequest body,RequestCredentials? credentials=null,string? id=null,IReadOnlyDictionary<string,string>? query=null,CancellationToken cancellationToken=default)=>PrepareBytesAsync(operation,typeof(TRequest)==typeof(NoBody)?Array.Empty<byte>():JsonSerializer.SerializeToUtf8Bytes(body,Contract.Json),credentials,id,query,cancellationToken);
public async ValueTask<PreparedRequest<TResponse>> PrepareBytesAsync<TRequest,TResponse>(Operation<TRequest,TResponse> operation,ReadOnlyMemory<byte> body,RequestCredentials? credentials=null,string? id=null,IReadOnlyDictionary<string,string>? query=null,CancellationToken cancellationToken=default){
// The limit is 65536 bytes. ToArray takes a private copy, so the bytes that are signed are the
// bytes that are sent.
if(body.Length>64*1024)throw new FormatException("Request too large");var bytes=body.ToArray();
var spec=Contract.Operation(operation.Path,operation.Method);
string target=operation.Path;
// The ID must already be in lowercase hyphenated GUID form. An uppercase GUID parses, but it fails
// the round-trip comparison.
if(target.Contains("{id}")){if(id==null||!Guid.TryParseExact(id,"D",out var g)||g.ToString("D")!=id)throw new FormatException("Canonical route ID");target=target.Replace("{id}",id);}else if(id!=null)throw new FormatException("Unexpected route ID");
// Declared query parameters are keyed by exact name. A spec that declares a name twice makes
// ToDictionary throw.
var declared=spec.GetProperty("parameters").EnumerateArray().Where(x=>x.GetProperty("in").GetString()=="query").ToDictionary(x=>x.GetProperty("name").GetString()!,StringComparer.Ordinal);
// The strict encoder throws on values that are not valid UTF-16, such as lone surrogates, before
// they are escaped.
if(query!=null&&query.Count>0){foreach(var q in query){_=new UTF8Encoding(false,true).GetByteCount(q.Value);if(!declared.TryGetValue(q.Key,out var p))throw new FormatException("Unexpected query key");var schema=p.GetProperty("schema");
// Integer parameters are parsed as raw JSON, so "5" validates as a number and "abc" throws while
// parsing. All other values are validated as JSON strings.
using var doc=JsonDocument.Parse(schema.GetProperty("type").GetString()=="integer"?q.Value:JsonSerializer.Serialize(q.Value));Contract.Validate(doc.RootElement,schema);}
// Keys are sorted by ordinal order and escaped, so the same query gives the same target whatever
// the dictionary order.
target+="?"+string.Join('&',query.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>Uri.EscapeDataString(p.Key)+"="+Uri.EscapeDataString(p.Value)));}
if(DeviceProof.CanonicalTarget(target)!=target)throw new FormatException("Noncanonical target");
// The parsed body is cloned because the document is disposed when this block ends. The P and D0
// checks read the clone.
JsonElement jsonBody=default;if(spec.TryGetProperty("requestBody",out var rb)){using var doc=Contract.Parse(bytes);Contract.Validate(doc.RootElement,rb.GetProperty("content").GetProperty("application/json").GetProperty("schema"));jsonBody=doc.RootElement.Clone();}else if(bytes.Length!=0)throw new FormatException("Unexpected body");
var authClass=spec.TryGetProperty("x-authorization-class",out var ac)?ac.GetString()!:"N";
// Anonymous requests carry no session, timestamp, nonce or signature.
if(authClass=="N")return credentials!=null ? throw new FormatException("Anonymous request credentials") : new PreparedRequest<TResponse>(config,spec,operation.Method,target,bytes,null,null,null,null);
if(signer==null)throw new InvalidOperationException("Native device signer is not connected");
string? session=null;string contentDigest="-";
// For session requests the proof's content digest is the hash of the session string. D0 keeps "-".
if(authClass is "S"){var s=credentials?.Session??throw new FormatException("Session required");session=s;contentDigest=DeviceProof.Hash(Encoding.ASCII.GetBytes(s));}
else if(authClass is "P"){var poll=credentials?.Poll??throw new FormatException("Poll token required");if(jsonBody.GetProperty("pollToken").GetString()!=poll)throw new FormatException("Poll token/body mismatch");contentDigest=DeviceProof.Hash(Encoding.ASCII.GetBytes(poll));}
else if(authClass is "D0"){if(credentials!=null)throw new FormatException("D0 credentials");if(jsonBody.GetProperty("device").GetProperty("deviceId").GetString()!=signer.DeviceId ||DeviceProof.Hash(Convert.FromBase64String(jsonBody.GetProperty("device").GetProperty("publicKeySpki").GetString()!))!=signer.DeviceId)throw new FormatException("D0 device mismatch");}
else throw new FormatException("Not a client signing operation");
// 32 random bytes become a 43-character base64url nonce.
long timestamp=clock.GetUtcNow().ToUnixTimeSeconds();var nonce=DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));
var proof=DeviceProof.Build(config,operation.Method,target,bytes,contentDigest,signer.DeviceId,timestamp,nonce);
// The signer receives only the SHA-256 digest of the proof.
var signature=await signer.SignSha256Async(config,SHA256.HashData(proof),cancellationToken);if(signature.Length!=64)throw new CryptographicException("Native signer must return P1363 r32||s32");
return new PreparedRequest<TResponse>(config,spec,operation.Method,target,bytes,session,timestamp.ToString(CultureInfo.InvariantCulture),nonce,DeviceProof.Base64Url(signature));}

/// <summary>
/// The 15-second deadline is linked to the caller's token and is added on top of
/// HttpClient.Timeout.
/// </summary>
public async Task<TResponse> SendAsync<TResponse>(PreparedRequest<TResponse> prepared,CancellationToken cancellationToken=default){using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);deadline.CancelAfter(TimeSpan.FromSeconds(15));cancellationToken=deadline.Token;
// Reading only the headers first lets the size and encoding checks run before the body is read.
if(prepared.Config!=config)throw new InvalidOperationException("Request deployment mismatch");using var request=prepared.Create();using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
var status=(int)response.StatusCode;if(status is >=300 and <400)throw new HttpRequestException("Redirects prohibited");
// A status counts only if the operation's responses declare it by its decimal string, for example
// "404".
var responses=prepared.Operation.GetProperty("responses");if(!responses.TryGetProperty(status.ToString(CultureInfo.InvariantCulture),out var spec))throw new HttpRequestException("Unexpected HTTP status");
// A successful LeaseDto is capped at 8 KiB. Every other response is capped at 1 MiB.
int limit=typeof(TResponse)==typeof(LeaseDto)&&response.IsSuccessStatusCode?8*1024:1024*1024;
if(response.Content.Headers.ContentEncoding.Count!=0||response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Encoded or oversized response");
// Counting the bytes as they are read enforces the cap even when Content-Length is missing or
// wrong.
using var stream=await response.Content.ReadAsStreamAsync(cancellationToken);using var output=new MemoryStream();var buffer=new byte[8192];int n;while((n=await stream.ReadAsync(buffer,cancellationToken))!=0){if(output.Length+n>limit)throw new InvalidDataException("Response too large");output.Write(buffer,0,n);}
if(status==204){if(output.Length!=0||typeof(TResponse)!=typeof(NoContent))throw new InvalidDataException("Unexpected 204 body");return default!;}
if(response.Content.Headers.ContentType?.MediaType!="application/json")throw new InvalidDataException("Expected JSON response");
var jsonBytes=output.ToArray();using var doc=Contract.Parse(jsonBytes);Contract.Validate(doc.RootElement,spec.GetProperty("content").GetProperty("application/json").GetProperty("schema"));
// Error statuses declared in the spec are validated first, then raised with the parsed ErrorDto.
if(!response.IsSuccessStatusCode)throw new PublicApiException(response.StatusCode,JsonSerializer.Deserialize<ErrorDto>(jsonBytes,Contract.Json));
return JsonSerializer.Deserialize<TResponse>(jsonBytes,Contract.Json)!;}
public void Dispose()=>http.Dispose();}
