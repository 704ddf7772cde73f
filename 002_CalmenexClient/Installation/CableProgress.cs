/*
 * Persists progress of a cable operation as one JSON record in cable-progress.json. Load enforces
 * bounds on the record; a missing file means no progress, while an unreadable or out-of-range file
 * is reported as an interrupted install.
 */
using System.Text.Json;
using System.IO;

namespace Calmenex.Installation;

internal sealed record CableProgress(
    int Schema,CableOperation Operation,CableStage Stage,string? Boot,bool AllowAlongsideHifi,
    int Attempts=0,int? ExitCode=null,string? Reason=null);

internal sealed class CableProgressStore : ICableProgressStore
{
    private readonly string path;
    internal string StorageDirectory{get;}
    public CableProgressStore(string directory)
    {
        StorageDirectory=Path.GetFullPath(directory);
        path=Path.Combine(StorageDirectory,"cable-progress.json");
    }
    public CableProgress? Load()
    {
        if(!File.Exists(path))return null;
        try{
            if(new FileInfo(path).Length>16*1024)throw new InvalidDataException();
            var p=JsonSerializer.Deserialize<CableProgress>(File.ReadAllBytes(path));
            // Rejects an unknown schema, undefined enums, the alongside flag on a non-install,
            // attempts outside 0 to 2, and overlong boot or reason strings.
            if(p?.Schema!=1||!Enum.IsDefined(p.Operation)||!Enum.IsDefined(p.Stage)||(p.AllowAlongsideHifi&&p.Operation!=CableOperation.Install)||p.Attempts is <0 or >2||p.Boot?.Length>128||p.Reason?.Length>2048)throw new InvalidDataException();return p;
        }
        catch(Exception ex){
            Engine.StateReadDiagnostics.Record("CableProgressStore.Load",ex);
            // Returns an interrupted install with one attempt, so a damaged file is treated as an
            // interruption rather than as having no progress.
            return new CableProgress(1,CableOperation.Install,CableStage.Interrupted,null,false,1,null,"C15_PROGRESS_UNREADABLE");
        }
    }
    public void Save(CableProgress p)=>Calmenex.Beta.BetaPersistence.WriteAtomic(path,JsonSerializer.SerializeToUtf8Bytes(p));
    public void Clear(){if(File.Exists(path))File.Delete(path);}
}
