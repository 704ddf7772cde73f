/*
 * Holds the local rehearsal hooks and the loader for packaged reference audio. Hook writes a JSON
 * trace record only when an environment variable names an absolute, existing directory.
 * ReferenceAudio checks an asset's declared format, verifies the package file hash, and decodes
 * plain or Brotli-compressed WAV bytes into interleaved float samples. Load goes through Decode,
 * which calls Validate first, so every asset is checked before parsing.
 */
using System.Reflection;
using System.Buffers;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calmenex.Engine;
using Calmenex.GameIdentity;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Calmenex.Installation;
internal static class LocalRehearsal{
 public const string MutexName=@"Global\calmenex-client-C10LocalTest";
 private static readonly JsonSerializerOptions json=new(){WriteIndented=true,
  Converters={new JsonStringEnumConverter()}};
 public static void Hook(string kind){
  var trace=Environment.GetEnvironmentVariable("CALMENEX_C10_TRACE_ROOT");
  // Tracing is opt-in: an unset, relative or non-existent root silently skips the write.
  if(trace==null||!Path.IsPathFullyQualified(trace)||!Directory.Exists(trace))return;
  // A fresh GUID in the file name keeps repeated hooks of the same kind from overwriting each
  // other.
  File.WriteAllText(Path.Combine(trace,kind+"-"+Guid.NewGuid().ToString("N")+".json"),
   JsonSerializer.Serialize(new{Kind=kind,Version=Version(),Utc=DateTimeOffset.UtcNow,Network=false,
    DriverMutation=0,GameContactCount=0},json)); }
 /// <summary>
 /// Drops build metadata after '+', so 1.2.3+abc becomes 1.2.3.
 /// </summary>
 private static string Version()=>typeof(LocalRehearsal).Assembly
  .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
 public static int Run(string[] args)=>throw new InvalidOperationException("C10_REQUIRES_EXPLICIT_LOCAL_BUILD");
 private static void Write(string output,object value)=>File.WriteAllText(output,JsonSerializer.Serialize(value,json));
}
internal static class ReferenceAudio{internal static void Validate(ReferenceAsset asset){
 // Frames must lie between 96,000 (two seconds at 48 kHz) and 28,800,000 (ten minutes).
 if(asset.Rate!=48_000||asset.Channels!=2||asset.Frames is<96_000 or>48_000*600||
  !asset.FileName.StartsWith("references/",StringComparison.Ordinal))throw new InvalidDataException("Beta reference format");
 if(asset.Encoding=="wav"&&asset.FileName.EndsWith(".wav",StringComparison.Ordinal)&&
  asset.DecodedSha256==null&&asset.DecodedBytes==0)return;
 // Decoded size must fall between Frames*4, which is 16-bit stereo, and Frames*8 plus 65,536 bytes
 // of header room, which is 32-bit float stereo.
 if(asset.Encoding!="wav-brotli"||!asset.FileName.EndsWith(".wav.br",StringComparison.Ordinal)||
  asset.DecodedSha256?.Length!=64||asset.DecodedBytes<asset.Frames*4||
  asset.DecodedBytes>asset.Frames*8+65_536)throw new InvalidDataException("Beta compressed reference format");
 _=Convert.FromHexString(asset.DecodedSha256); } // trusted hex64 code, not UI text
 internal static byte[] Decode(string path,ReferenceAsset asset){Validate(asset);
  PackageFiles.Verify(path,asset.Sha256);
  if(asset.Encoding=="wav")return PackageFiles.ReadBounded(path,checked((int)(asset.Frames*8+65_536)));
  using var input=File.OpenRead(path);using var brotli=new BrotliStream(input,CompressionMode.Decompress);
  var wav=new byte[checked((int)asset.DecodedBytes)];brotli.ReadExactly(wav);
  // A trailing byte past the expected length is rejected, and the digest of the decoded bytes is
  // compared in constant time.
  if(brotli.ReadByte()!=-1||!CryptographicOperations.FixedTimeEquals(SHA256.HashData(wav),Convert.FromHexString(asset.DecodedSha256!)))
   throw new InvalidDataException("Beta decoded reference pin/length");return wav;
 }
 internal static HostReference Load(string root,ReferenceAsset asset){
  var path=PackageFiles.FileInRoot(root,asset.FileName);
  using var memory=new MemoryStream(Decode(path,asset),false);
  using var file=new WaveFileReader(memory);
  if(file.WaveFormat.SampleRate!=asset.Rate||file.WaveFormat.Channels!=asset.Channels||
   file.SampleCount!=asset.Frames||((file.WaveFormat.Encoding!=WaveFormatEncoding.IeeeFloat||
   file.WaveFormat.BitsPerSample!=32)&&
   (file.WaveFormat.Encoding!=WaveFormatEncoding.Pcm||file.WaveFormat.BitsPerSample!=16)))
   throw new InvalidDataException("Beta reference PCM shape");
  // Two floats per stereo frame. The loop stops early on a zero read, and the check below then
  // rejects the short buffer.
  var provider=file.ToSampleProvider();var pcm=new float[checked((int)asset.Frames*2)];int read=0;
  while(read<pcm.Length){var n=provider.Read(pcm,read,pcm.Length-read);if(n<=0)break;read+=n;}
  if(read!=pcm.Length||provider.Read(new float[2],0,2)!=0||pcm.Any(x=>!float.IsFinite(x)))
   throw new InvalidDataException("Beta reference PCM");
  return new(asset.Resource,asset.Family,asset.Source,pcm);}}
