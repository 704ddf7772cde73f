/*
 * `BoostStep` values carry their step number (0, 3, 6, 9 and 12); controls are submitted through
 * an endpoint that returns a receipt.
 */
namespace Calmenex.Engine;

internal enum ReadDeadlineSource { Unknown, RenderFrameSchedule, TesterSchedule }

internal enum BoostStep { Off = 0, Plus3 = 3, Plus6 = 6, Plus9 = 9, Plus12 = 12 }

internal enum ProtectionStep { Off, Light, Medium, Strong, MediumStrong }

internal interface IProductionControlEndpoint
{
    ControlReceipt Submit(ProductionControls value);
}
