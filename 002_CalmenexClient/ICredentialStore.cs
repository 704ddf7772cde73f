/*
 * Loads, saves and clears a single saved credential; `Load` returns a nullable value.
 */
using System.Text.Json;

namespace Calmenex;

/// <summary>凭据存储。</summary>
internal interface ICredentialStore
{
    SavedCredential? Load();
    void Save(SavedCredential value);
    void Clear();
}
