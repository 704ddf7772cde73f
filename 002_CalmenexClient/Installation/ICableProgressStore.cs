/*
 * Stores cable install progress, which can be loaded as a nullable value, replaced or cleared.
 */
using System.Text.Json;

namespace Calmenex.Installation;

/// <summary>虚拟线安装进度存储。</summary>
internal interface ICableProgressStore
{
    CableProgress? Load();
    void Save(CableProgress progress);
    void Clear();
}
