/*
 * Validates and loads a local test package: the manifest comes in as bytes, typically from an
 * embedded resource via Resource, and ClientPackage checks it field by field against fixed
 * identity values. It then requires the on-disk c10-package.json to be byte-identical to those
 * bytes and checks each native DLL and reference WAV against its pinned SHA-256. Every package
 * path goes through PackageFiles.FileInRoot, which keeps it inside the root and rejects reparse
 * points. Once construction succeeds, HostManifest and LoadReferences turn the checked entries
 * into resolved paths and decoded float samples.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Calmenex.Engine;
using NAudio.Wave;

namespace Calmenex.Installation;

internal sealed record ReferenceAsset(ulong Resource,ulong Family,uint Source,string FileName,string Sha256,int Rate,int Channels,long Frames,string Encoding="wav",string? DecodedSha256=null,long DecodedBytes=0);
/// <summary>
/// The JSON keys A1Mode and H1Shape bind to BuildMode and ExportShape.
/// </summary>
internal sealed record PackageManifest(string Schema,string AppId,string Channel,string Version,bool LocalTestOnly,[property:System.Text.Json.Serialization.JsonPropertyName("A1Mode")]string BuildMode,[property:System.Text.Json.Serialization.JsonPropertyName("H1Shape")]string ExportShape,NativeAsset[] Native,ReferenceAsset[] References);

internal static class PackageFiles
{
    public static string FileInRoot(string root,string relative)
    {
        // Rejects UNC roots, rooted or drive-qualified relatives, and empty, "." or ".." segments
        // (so "a//b" fails) before any resolving.
        if(!Path.IsPathFullyQualified(root)||root.StartsWith("\\\\",StringComparison.Ordinal)||Path.IsPathRooted(relative)||relative.Contains(':')||relative.Split('/','\\').Any(p=>p is ""or"."or"..")) throw new InvalidDataException("LOCAL_PACKAGE_PATH_REQUIRED");
        string full=Path.GetFullPath(root),file=Path.GetFullPath(Path.Combine(full,relative));
        // The trailing separator stops a sibling such as "C:\pkg2" from matching the root
        // "C:\pkg".
        if(!file.StartsWith(full.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PACKAGE_PATH_ESCAPE");
        // Checks the root and every ancestor up to the drive.
        for(var current=new DirectoryInfo(full);current is not null;current=current.Parent) if((current.Attributes&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("PACKAGE_REPARSE_POINT");
        // Checks each component below the root; File.GetAttributes throws if a component is
        // missing.
        string cursor=full;foreach(var part in relative.Split('/','\\')){cursor=Path.Combine(cursor,part);if((File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("PACKAGE_REPARSE_POINT");}
        return file;
    }
    public static byte[] ReadBounded(string path,int maximum)
    {
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Empty files are rejected as well as oversized ones, so the int cast below cannot
        // overflow.
        if(stream.Length<1||stream.Length>maximum)throw new InvalidDataException("PACKAGE_FILE_SIZE");
        byte[] bytes=new byte[(int)stream.Length];stream.ReadExactly(bytes);return bytes;
    }
    public static void Verify(string path,string expected)
    {
        using var stream=File.OpenRead(path);
        // A length other than 64 fails before hex parsing.
        if(expected.Length!=64||!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream),Convert.FromHexString(expected)))throw new InvalidDataException("PACKAGE_PIN_MISMATCH: "+Path.GetFileName(path));
    }
}

internal sealed class ClientPackage
{
    public const string AppId="Calmenex.LocalUpdateLab",Channel="local-test";
    private readonly string root;public PackageManifest Manifest{get;}
    public ClientPackage(string root,byte[] compiledManifest)
    {
        this.root=Path.GetFullPath(root);
        Manifest=JsonSerializer.Deserialize<PackageManifest>(compiledManifest,new JsonSerializerOptions{UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow})??throw new InvalidDataException("MISSING_PACKAGE_MANIFEST");
        // Native must hold exactly three entries and References one to five.
        if(Manifest.Schema!="calmenex.client.c10-package.v1"||Manifest.AppId!=AppId||Manifest.Channel!=Channel||!Manifest.LocalTestOnly||Manifest.BuildMode!="test"||Manifest.ExportShape!="hardened-minimal-15-exports"||Manifest.Native.Length!=3||Manifest.References.Length<1||Manifest.References.Length>5)throw new InvalidDataException("C10_LOCAL_TEST_IDENTITY_REQUIRED");
        // Only called to validate the version; the result is discarded.
        Calmenex.Updates.ReleaseVersion.Parse(Manifest.Version);
        byte[] manifest=PackageFiles.ReadBounded(PackageFiles.FileInRoot(this.root,"c10-package.json"),16384);
        // The on-disk manifest must match the compiled bytes exactly, so any edit, even
        // whitespace, fails.
        if(!manifest.AsSpan().SequenceEqual(compiledManifest))throw new InvalidDataException("PACKAGE_MANIFEST_CHANGED");
        // Three distinct kinds, sorted, must equal auth, engine and host.
        if(Manifest.Native.Select(a=>a.Kind).Distinct().Count()!=3||!Manifest.Native.Select(a=>a.Kind).Order().SequenceEqual(["auth","engine","host"]))throw new InvalidDataException("PACKAGE_NATIVE_SET");
        foreach(var asset in Manifest.Native){if(asset.FileName!="engine/calmenex_"+asset.Kind+".dll")throw new InvalidDataException("PACKAGE_NATIVE_NAME");PackageFiles.Verify(PackageFiles.FileInRoot(this.root,asset.FileName),asset.Sha256);}
        // Frame limits at 48 kHz are 2 s (96000) to 600 s (28,800,000).
        foreach(var reference in Manifest.References){if(reference.Rate!=48000||reference.Channels!=2||reference.Frames is<96000 or>28_800_000||!reference.FileName.StartsWith("references/",StringComparison.Ordinal)||!reference.FileName.EndsWith(".wav",StringComparison.Ordinal))throw new InvalidDataException("PACKAGE_REFERENCE_FORMAT");PackageFiles.Verify(PackageFiles.FileInRoot(this.root,reference.FileName),reference.Sha256);}
    }
    public static byte[] Resource(string name)
    {using var stream=typeof(ClientPackage).Assembly.GetManifestResourceStream(name)??throw new InvalidDataException("C10_COMPILED_TRUST_REQUIRED");using var output=new MemoryStream();stream.CopyTo(output);return output.ToArray();}
    public LocalHostManifest HostManifest()
    {
        // Single succeeds because the constructor guaranteed one entry per kind; paths are
        // re-resolved, so the reparse checks run again.
        NativeAsset Asset(string kind)=>Manifest.Native.Single(a=>a.Kind==kind);
        return new(PackageFiles.FileInRoot(root,Asset("host").FileName),PackageFiles.FileInRoot(root,Asset("auth").FileName),PackageFiles.FileInRoot(root,Asset("engine").FileName),Asset("host").Sha256,Asset("auth").Sha256,Asset("engine").Sha256);
    }
    /// <summary>
    /// The byte length must equal frames × 2 channels × 4 bytes, e.g. 96000 frames → 768000 bytes;
    /// the loop then fills the buffer in chunks, and a short read or any NaN or infinity rejects
    /// the file.
    /// </summary>
    public HostReference[] LoadReferences()=>Manifest.References.Select(reference=>{using var wav=new WaveFileReader(PackageFiles.FileInRoot(root,reference.FileName));if(wav.WaveFormat.SampleRate!=reference.Rate||wav.WaveFormat.Channels!=reference.Channels||wav.Length!=reference.Frames*2*4)throw new InvalidDataException("REFERENCE_PCM_LENGTH");float[] samples=new float[checked((int)reference.Frames*2)];int cursor=0;while(cursor<samples.Length){int read=wav.ToSampleProvider().Read(samples,cursor,samples.Length-cursor);if(read<=0)break;cursor+=read;}if(cursor!=samples.Length||Array.Exists(samples,sample=>!float.IsFinite(sample)))throw new InvalidDataException("REFERENCE_PCM_INVALID");return new HostReference(reference.Resource,reference.Family,reference.Source,samples);}).ToArray();
}
