/*
 * Holds start until capture has delivered data: the first Publish with a positive byte count
 * releases Wait, while Cancel releases Wait but makes CanStart false.
 */
namespace Calmenex.Engine;

/// <summary>
/// Supports a strict, capture-driven start.
/// </summary>
internal sealed class CaptureStartGate:IDisposable
{
    private readonly bool waitForInput;
    private int ready,cancelled;
    private readonly EventWaitHandle signal=new(false,EventResetMode.ManualReset);
    public CaptureStartGate()=>waitForInput=true;
    public bool CanStart=>Volatile.Read(ref cancelled)==0&&(!waitForInput||Volatile.Read(ref ready)!=0);
    public bool Publish(int acceptedBytes)
    {
        // Only the first positive Publish before a cancel succeeds; every later call returns
        // false.
        if(acceptedBytes<=0||Volatile.Read(ref cancelled)!=0||Interlocked.CompareExchange(ref ready,1,0)!=0)return false;
        signal.Set();return true;
    }
    public bool Wait(int timeoutMs=-1){
        // The default timeout of -1 waits indefinitely; a timeout returns false.
        if(waitForInput&&!signal.WaitOne(timeoutMs))return false;
        return CanStart;
    }
    public void Cancel(){Volatile.Write(ref cancelled,1);signal.Set();}
    public void Dispose()=>signal.Dispose();
}
