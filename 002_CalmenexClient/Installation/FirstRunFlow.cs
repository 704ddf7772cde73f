/*
 * Tracks first-run setup from an environment report. It derives the driver step, takes the user's
 * driver choice and manual-routing confirmation, and rebuilds a status snapshot on each read of
 * Status. Advisory checks are left out of the problem and unknown counts. The next-action message
 * follows the first unmet condition, and CanConnect and DriverOperationsAllowed are always
 * reported false.
 */
using Calmenex.Engine;
namespace Calmenex.Installation;
internal sealed record FirstRunStatus(DriverStep Driver,bool SingleInstance,int Problems,
 int Unknown,bool ManualRoutingConfirmed,bool EnvironmentReady,bool CanConnect,
 bool DriverOperationsAllowed,string NextAction);
internal sealed class FirstRunFlow{
 private readonly EnvironmentReport environment;private readonly bool singleInstance;
 private DriverStep driver;private bool confirmed;private readonly ClientClosePolicy close=new();
 public FirstRunFlow(EnvironmentReport environment,bool singleInstance){
  this.environment=environment;this.singleInstance=singleInstance;
  driver=Detected?DriverStep.ExistingDetected:DriverStep.NeedsConsent; }
 /// <summary>
 /// True only when a virtual device is reported and its cable passes CableIdentity.Supported; no
 /// device means not detected.
 /// </summary>
 private bool Detected=>environment.Virtual is{} v&&CableIdentity.Supported(v.Cable);
 // Identity keys, not rendered text or localized display text.
 public static bool IsAdvisory(string code)=>code is
  "virtual_spatial_audio" or "virtual_loudness_equalizer" or
  "headphones_spatial_audio" or "headphones_loudness_equalizer";
 public FirstRunStatus Status{get{
  var problems=environment.Issues.Count(x=>!IsAdvisory(x.Code)&&
   x.State==CheckState.Problem);
  var unknown=environment.Issues.Count(x=>!IsAdvisory(x.Code)&&
   x.State==CheckState.Unknown);
  var ready=Detected&&environment.Headphones!=null&&problems==0&&unknown==0
   &&driver!=DriverStep.Cancelled;
  // Conditions are checked in order, so a second running instance outranks a cancel, which
  // outranks a missing device. For example, one instance, a detected device and zero issues but no
  // confirmation yields the manual-routing message.
  var next=!singleInstance?"请先正常退出另一个客户端实例。":
   driver==DriverStep.Cancelled?"安装流程已取消。":
   !Detected?"请手动安装官方虚拟声卡；本机演练不会执行驱动操作。":
   !ready?"请手动处理环境问题，并客观核实未知项。":
   !confirmed?"请手动设置游戏输出并确认接入路径。":
   "等待生产控制导出与正式授权接入。";
  return new(driver,singleInstance,problems,unknown,confirmed,ready,false,false,next);
 }}
 public FirstRunStatus ChooseDriver(DriverChoice choice){
  // A detected device turns both Skip and Agree into ExistingDetected. Agree without one only
  // marks a rehearsed install, and any unlisted choice throws.
  driver=choice switch{DriverChoice.Cancel=>DriverStep.Cancelled,
   DriverChoice.Skip=>Detected?DriverStep.ExistingDetected:DriverStep.Skipped,
   DriverChoice.Agree=>Detected?DriverStep.ExistingDetected:DriverStep.InstallRehearsed,
   _=>throw new ArgumentOutOfRangeException(nameof(choice))};
  return Status; }
 public void ConfirmManualRouting(bool value)=>confirmed=value;
 public CloseDecision Close(CloseChoice? choice=null,bool remember=false)
  =>close.Decide(choice,remember);
 public static string UninstallNotice(bool ownedByCalmenex)
  =>ownedByCalmenex
   ?"请先手动把游戏输出改回耳机。正式卸载可另选保留或移除 calmenex 安装的音频组件；本机演练保留所有驱动。"
   :"请先手动把游戏输出改回耳机。既有虚拟声卡保持原状；本机演练不会移除驱动。";
}
