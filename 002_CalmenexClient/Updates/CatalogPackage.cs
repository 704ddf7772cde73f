/*
 * Holds the file name, byte length and SHA-256 hash expected of one package.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Calmenex.Updates;

internal sealed record CatalogPackage(string FileName,long Length,string Sha256);
