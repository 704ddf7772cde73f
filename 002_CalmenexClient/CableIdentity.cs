/*
 * Classifies an audio endpoint by walking its device node and that node's ancestors in the
 * configuration manager, reading each node's hardware IDs, service and driver provider from the
 * registry. Start uses Identify and Supported to require a cable input and a non-cable output.
 */
using Microsoft.Win32;

namespace Calmenex;

/// <summary>Pins known virtual endpoints to their MMDevice/PnP driver instead of display names.</summary>
internal static class CableIdentity
{
    internal enum Kind{Other,VbCable,HiFiCable,Conflict}
    /// <summary>
    /// Returns Other when neither hardware ID is present. It returns Conflict when the provider
    /// differs, or when the service does not belong to the same family as the hardware ID; for
    /// example, the first hardware ID paired with the second family's service is a Conflict.
    /// </summary>
    internal static Kind Classify(string[] ids,string service,string provider)
    {
        var vb=Array.Exists(ids,x=>x.Equals("VBAudioVACWDM",StringComparison.OrdinalIgnoreCase));
        var hf=Array.Exists(ids,x=>x.Equals("VBAudioHFVAIO",StringComparison.OrdinalIgnoreCase));
        if(!vb&&!hf)return Kind.Other;
        if(!provider.Equals("VB-Audio Software",StringComparison.OrdinalIgnoreCase))return Kind.Conflict;
        if(vb&&service.Equals("VBAudioVACMME",StringComparison.OrdinalIgnoreCase))return Kind.VbCable;
        if(hf&&service.Equals("VBAudioHFVAIOMME",StringComparison.OrdinalIgnoreCase))return Kind.HiFiCable;
        return Kind.Conflict;
    }
    [System.Runtime.InteropServices.DllImport("cfgmgr32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    static extern uint CM_Locate_DevNodeW(out uint node,string id,uint flags);
    [System.Runtime.InteropServices.DllImport("cfgmgr32.dll")]
    static extern uint CM_Get_Parent(out uint parent,uint node,uint flags);
    [System.Runtime.InteropServices.DllImport("cfgmgr32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    static extern uint CM_Get_Device_IDW(uint node,System.Text.StringBuilder id,int length,uint flags);
    internal static Kind Identify(string endpoint)
    {
        // A nonzero result means the endpoint has no device node, so it is treated as Other.
        if(CM_Locate_DevNodeW(out var node,@"SWD\MMDEVAPI\"+endpoint,0)!=0)return Kind.Other;
        // The walk covers at most 12 levels and returns the first classification other than Other;
        // it stops when an ID or parent lookup fails.
        for(int depth=0;depth<12;depth++)
        {
            // A short fixed buffer would treat CR_BUFFER_SMALL as a missing ID and miss HiFi nested endpoints.
            var p=new System.Text.StringBuilder(1024);var r=CM_Get_Device_IDW(node,p,p.Capacity,0);if(r!=0)break;
            using var keyHandle=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\"+p);
            // Missing keys or values become empty, which classify as Other.
            var ids=keyHandle?.GetValue("HardwareID") as string[]??[];
            var service=keyHandle?.GetValue("Service") as string??"";
            var driver=keyHandle?.GetValue("Driver") as string??"";
            using var key=string.IsNullOrEmpty(driver)?null:Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\"+driver);
            var kind=Classify(ids,service,key?.GetValue("ProviderName") as string??"");
            if(kind!=Kind.Other)return kind;
            if(CM_Get_Parent(out var parent,node,0)!=0)break;node=parent;
        }
        return Kind.Other;
    }
    internal static bool Supported(Kind kind)=>kind is Kind.VbCable or Kind.HiFiCable;
}
