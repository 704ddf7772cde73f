/*
 * Describes an error tied to one input field, with optional code and HTTP status.
 */
using Calmenex.Beta;
using System.Net;
namespace Calmenex.Presentation;

internal sealed record C20Error(string Message, BetaInputField Field, string? Code = null, HttpStatusCode? Status = null);
