/*
 * Five categories of engine diagnostic events, used as the values name them.
 */
namespace Calmenex.Engine;

internal enum DiagnosticKind { Block, Callback, Gap, Conceal, WindLock }
