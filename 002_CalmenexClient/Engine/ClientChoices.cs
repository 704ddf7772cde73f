/*
 * Three-way result of an environment check, and the close behaviour: ask, go to the tray, or exit.
 */
namespace Calmenex.Engine;

internal enum CheckState { Pass, Problem, Unknown }

internal enum CloseChoice { Ask, Tray, Exit }
