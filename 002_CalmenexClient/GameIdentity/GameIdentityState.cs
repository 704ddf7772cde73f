/*
 * Verification outcome for the game identity: pending, verified, rejected, unknown or missing.
 */
namespace Calmenex.GameIdentity;

internal enum GameIdentityState { Pending, Verified, Rejected, Unknown, Missing }
