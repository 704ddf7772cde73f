/*
 * Records a game file's size and write time, its signature trust result and the combined identity
 * verdict. Trust is accepted only with WinTrust status zero, one fixed organization name, no error
 * and no failure text.
 */
using System.Buffers;
using System.Security.Cryptography.X509Certificates;
namespace Calmenex.GameIdentity;
internal readonly record struct GameFileStamp(string Path,long Length,long LastWriteUtcTicks);
internal readonly record struct GameTrust(int? WinTrustStatus,string? Organization,
 int Error=0,string? Failure=null)
{internal bool Accepted=>WinTrustStatus==0&&Organization=="Tencent Technology (Shenzhen) Company Limited"&&
  Error==0&&Failure==null;}
internal readonly record struct GameFileIdentity(GameIdentityState State,GameFileStamp? Stamp=null,
 GameTrust? Trust=null,string? Failure=null)
{internal bool Verified=>State==GameIdentityState.Verified;
 /// <summary>
 /// Missing and Unknown both count as uncertain, as distinct from Verified.
 /// </summary>
 internal bool Uncertain=>State is GameIdentityState.Missing or GameIdentityState.Unknown;}
