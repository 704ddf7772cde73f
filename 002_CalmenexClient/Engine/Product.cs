/*
 * Holds value types for product state snapshots and audio read timing, plus a publisher that
 * numbers validated production controls and hands them as ABI control structs to a caller-supplied
 * publish function. Timing events turn raw clock counts into milliseconds and UTC through
 * AudioClock.
 */
using System;
using Calmenex.PublicApi;
namespace Calmenex.Engine;
internal readonly record struct ProductSnapshot(long Timestamp,long RecognitionStart,long FirstLock,ProductAbi.State State,ProductAbi.WindState Wind);
internal sealed class ProductControlPublisher:IProductionControlEndpoint{
 readonly Func<ProductAbi.Controls,int> publish;uint sequence;
 public ProductControlPublisher(Func<ProductAbi.Controls,int> publish){this.publish=publish;}
 /// <summary>
 /// The exhaustion check runs before the increment, so serials start at 1 and never wrap. A publish
 /// status of 0 gives a pending success receipt; any other status, such as 5, yields
 /// "production_control_error_5".
 /// </summary>
 public ControlReceipt Submit(ProductionControls value){value.Validate();if(sequence==uint.MaxValue)throw new InvalidOperationException("Production control sequence exhausted; start a new host.");uint serial=++sequence;int status=publish(ProductAbi.Controls.From(value,serial));return new(serial,value,false,status==0?"awaiting_audio_adoption":"production_control_error_"+status,status==0);}
}
internal readonly record struct ReadTimingEvent(long Sequence,long BeginQpc,long EndQpc,long DeadlineQpc,long WallTicks,long BudgetTicks,long LateTicks,ReadDeadlineSource DeadlineSource){
/// <summary>
/// The overrun is clamped at zero, so a 3 ms read against a 5 ms budget reports 0 rather than -2.
/// </summary>
public double WallMs=>AudioClock.Ms(WallTicks);public double OverrunMs=>AudioClock.Ms(Math.Max(0,WallTicks-BudgetTicks));
/// <summary>
/// A DeadlineQpc of zero or less means no deadline was recorded, so DeadlineUtc is null.
/// </summary>
public double LateMs=>AudioClock.Ms(LateTicks);public DateTime BeginUtc=>AudioClock.Utc(BeginQpc);public DateTime EndUtc=>AudioClock.Utc(EndQpc);public DateTime? DeadlineUtc=>DeadlineQpc>0?AudioClock.Utc(DeadlineQpc):null;
}
internal readonly record struct ReadTimingSnapshot(long Reads,long Overruns,long DeadlineMeasuredReads,long DeadlineMisses,ReadTimingEvent? LongestRead,ReadTimingEvent? WorstOverrun,ReadTimingEvent? WorstDeadline,long ClockFrequency,string Scope="audio-session cumulative; Read envelope; completion > absolute deadline; maxima retained outside queues; predicted frame clock is not a verified device underrun");
