/*
 * Wind recognition phases, from unavailable and idle through identifying and slow to locked or not
 * identified.
 */
namespace Calmenex.Engine;

internal enum WindRecognitionPhase { Unavailable, Idle, Identifying, Slow, NotIdentified, Locked }
