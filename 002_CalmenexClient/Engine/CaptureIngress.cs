/*
 * Buffers captured PCM in a ring of a quarter second of audio between the Add caller and a
 * consumer that reads through IWaveProvider. The two sides share only the read and write byte
 * positions. When the ring is full, Add keeps what fits and records an InputGap at the byte
 * position where the loss begins. Read stops short of any pending gap, so the consumer must take
 * it with TryTakeGap before more data flows. If the gap ring is full, or Invalidate is called, an
 * unknown-length gap position is used instead. Add also keeps packet timing and count statistics.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace Calmenex.Engine;

internal sealed class CaptureIngress:IWaveProvider
{
    private readonly byte[] buffer;
    private long read,write,dropped;
    private int broken,highWater,ready;
    private readonly AudioRing<InputGap> gaps=new(8192);
    private long unknownAt=-1;
    private readonly AudioRing<CapturePacket> packets=new(4096);
    private long packetCount,emptyPackets,receivedBytes,firstPcmTicks,lastPcmTicks,lastPacketTicks,maxPacketInterval;
    private int firstPcmBytes;
    /// <summary>
    /// Capacity is SampleRate/4 frames. At 48000 Hz with BlockAlign 4 that is 12000 frames, or
    /// 48000 bytes.
    /// </summary>
    public CaptureIngress(WaveFormat format){WaveFormat=format;buffer=new byte[(format.SampleRate/4)*format.BlockAlign];}
    public WaveFormat WaveFormat{get;}
    public int CapacityBytes=>buffer.Length;
    public int BufferedBytes=>(int)Math.Clamp(Volatile.Read(ref write)-Volatile.Read(ref read),0,buffer.Length);
    public int HighWaterBytes=>Volatile.Read(ref highWater);
    public long DroppedBytes=>Interlocked.Read(ref dropped);
    public long ConsumedBytes=>Interlocked.Read(ref read);
    public bool Ready=>Volatile.Read(ref ready)!=0;
    public bool Discontinuous=>Volatile.Read(ref broken)!=0;
    public DateTime? FirstPcmUtc=>Interlocked.Read(ref firstPcmTicks)==0?null:AudioClock.Utc(Interlocked.Read(ref firstPcmTicks));
    public int FirstPcmBytes=>Volatile.Read(ref firstPcmBytes);public long LastPcmTicks=>Interlocked.Read(ref lastPcmTicks);
    public object SupplySummary()=>new{packets=Interlocked.Read(ref packetCount),emptyPackets=Interlocked.Read(ref emptyPackets),bytes=Interlocked.Read(ref receivedBytes),firstPcm=FirstPcmUtc,firstPcmBytes=FirstPcmBytes,lastPcm=LastPcmTicks==0?(DateTime?)null:AudioClock.Utc(LastPcmTicks),maxInterPacketMs=AudioClock.Ms(Interlocked.Read(ref maxPacketInterval)),packetMetadataDropped=packets.Dropped};
    public long GapMetadataDropped=>gaps.Dropped;
    /// <summary>
    /// The compare-exchange keeps the earliest pending unknown position and does not overwrite one
    /// that is already set.
    /// </summary>
    public void Invalidate(){Volatile.Write(ref broken,1);Interlocked.CompareExchange(ref unknownAt,Volatile.Read(ref write),-1);}
    public bool TryTakeGap(out InputGap gap){
        // A recorded gap is returned once read has reached it, unless an earlier unknown marker is
        // pending. The unknown marker is returned as a gap with ulong.MaxValue frames and is
        // cleared by compare-exchange.
        long r=read,u=Volatile.Read(ref unknownAt);
        if(gaps.Peek(out gap)&&gap.BytePosition<=r&&(u<0||gap.BytePosition<=u))return gaps.Take(out gap);
        if(u>=0&&u<=r){Interlocked.CompareExchange(ref unknownAt,-1,u);gap=new(u,ulong.MaxValue,true);return true;}
        gap=default;return false;
    }
    public int Add(byte[] data,int offset,int count)
    {
        // count must be whole frames. This keeps both positions frame-aligned, so the free space
        // and any split copy also fall on frame boundaries.
        if(count<0||count%WaveFormat.BlockAlign!=0||offset<0||offset>data.Length-count)throw new ArgumentOutOfRangeException(nameof(count));
        long now=Stopwatch.GetTimestamp();
        // Intervals are in Stopwatch ticks, and the first packet's interval is 0.
        long interval=lastPacketTicks==0?0:now-lastPacketTicks;lastPacketTicks=now;packetCount++;if(interval>maxPacketInterval)Interlocked.Exchange(ref maxPacketInterval,interval);
        if(count==0)Interlocked.Increment(ref emptyPackets);else
        {
            Interlocked.Add(ref receivedBytes,count);if(firstPcmTicks==0){firstPcmBytes=count;Interlocked.Exchange(ref firstPcmTicks,now);}
            Interlocked.Exchange(ref lastPcmTicks,now);
        }

        long position=write;
        int occupied=(int)(position-Volatile.Read(ref read));
        // Only the free space is accepted. With capacity 48000, 46000 bytes occupied and a
        // 3840-byte packet, 2000 bytes are kept and 1840 are lost, which is 460 frames at
        // BlockAlign 4.
        int accepted=Math.Min(count,buffer.Length-occupied);
        int lost=count-accepted;
        if(lost>0)
        {
            Interlocked.Add(ref dropped,lost);Volatile.Write(ref broken,1);
            // The gap starts right after the accepted bytes. If the gap ring cannot hold it, the
            // position becomes the unknown marker, but only if none is pending.
            if(!gaps.Put(new InputGap(position+accepted,(ulong)(lost/WaveFormat.BlockAlign),false)))Interlocked.CompareExchange(ref unknownAt,position+accepted,-1);
        }
        // The copy is split where the ring wraps. The second span is empty when the data fits
        // before the end of the buffer.
        int destination=(int)(position%buffer.Length),first=Math.Min(accepted,buffer.Length-destination);
        data.AsSpan(offset,first).CopyTo(buffer.AsSpan(destination));
        data.AsSpan(offset+first,accepted-first).CopyTo(buffer.AsSpan());
        // write is published only after the bytes are copied, so Read never sees unfilled space.
        Volatile.Write(ref write,position+accepted);
        if(occupied+accepted>highWater)Volatile.Write(ref highWater,occupied+accepted);
        packets.Put(new(packetCount,now,count,lost,occupied+accepted,Volatile.Read(ref read),position+accepted,interval));
        return lost;
    }
    public int Read(byte[] data,int offset,int count)
    {
        if(count<0||count%WaveFormat.BlockAlign!=0||offset<0||offset>data.Length-count)throw new ArgumentOutOfRangeException(nameof(count));
        long start=read;int available=(int)(Volatile.Read(ref write)-start);
        // available is cut at the next gap or the unknown marker. Math.Max keeps it at 0 while a
        // reached gap is still untaken.
        if(gaps.Peek(out InputGap gap))available=(int)Math.Min(available,Math.Max(0,gap.BytePosition-start));
        long unknown=Volatile.Read(ref unknownAt);if(unknown>=0)available=(int)Math.Min(available,Math.Max(0,unknown-start));
        // Ready latches the first time Read finds data. Until then, an empty read returns 0
        // without setting it.
        if(!Ready){if(available==0)return 0;Volatile.Write(ref ready,1);}
        int copied=Math.Min(count,available),source=(int)(start%buffer.Length),first=Math.Min(copied,buffer.Length-source);
        buffer.AsSpan(source,first).CopyTo(data.AsSpan(offset));
        buffer.AsSpan(0,copied-first).CopyTo(data.AsSpan(offset+first));
        Volatile.Write(ref read,start+copied);
        return copied;
    }
}
