/*
 * Driver install steps, the user's consent choice, and the stage of a cable run, including the
 * reboot, conflict, cancellation and interruption outcomes.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Calmenex.Installation;

internal enum DriverStep
{
    NeedsConsent, ExistingDetected, InstallRehearsed, Skipped, Cancelled,
    Installing, RebootRequired, Failed, Conflict
}
internal enum DriverChoice { Agree, Skip, Cancel }

internal enum CableStage { Idle, Running, RebootRequired, Failed, Conflict, Cancelled, Completed, Interrupted }
