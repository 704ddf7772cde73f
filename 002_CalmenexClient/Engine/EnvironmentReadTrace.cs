/*
 * Reports exceptions caught during environment reads, tagged with the operation and endpoint being
 * read. Read makes a trace active in an async-local slot for one call, then restores the prior
 * one. Mark updates that trace's context, and Caught passes the context with the error to the
 * callback.
 */
using System;
using System.Threading;
namespace Calmenex.Engine;
internal sealed record EnvironmentReadContext(string Operation,string EndpointRole,string? EndpointId=null);
internal sealed class EnvironmentReadTrace(Action<EnvironmentReadContext,Exception> onCaught)
{ private static readonly AsyncLocal<EnvironmentReadTrace?> Active=new(); private EnvironmentReadContext current=new("enumeration","unknown"); private readonly Action<EnvironmentReadContext,Exception> callback=onCaught;
internal EnvironmentReadContext Current=>Volatile.Read(ref current);
internal static void Mark(string operation,string endpointRole,string? endpointId=null){var trace=Active.Value; if(trace is not null)Volatile.Write(ref trace.current,new(operation,endpointRole,endpointId));}
/// <summary>
/// Callback failures are swallowed so reporting cannot disturb the read.
/// </summary>
internal static void Caught(Exception error){try{var trace=Active.Value;if(trace is not null)trace.callback(trace.Current,error);}catch{}}
/// <summary>
/// Inherits the active trace's callback, or a no-op when none is active.
/// </summary>
internal static EnvironmentReadTrace Capture(string operation,string role,string endpoint)=>new(Active.Value?.callback??Ignore){current=new(operation,role,endpoint)};
private static void Ignore(EnvironmentReadContext context,Exception error){}
internal T Read<T>(Func<T> read)
{
    var previous=Active.Value;
    Active.Value=this;
    try{return read();}
    finally{Active.Value=previous;}
}
}
