/*
 * Two stores of the same shape, one for login sessions and one for output routing; each loads a
 * nullable value, saves a value, or clears it.
 */
namespace Calmenex.Beta;

/// <summary>登录会话存储。</summary>
internal interface IBetaSessionStore
{
    SavedBetaSession? Load();
    void Save(SavedBetaSession value);
    void Clear();
}

/// <summary>输出路由存储。</summary>
internal interface IBetaRoutingStore
{
    SavedBetaRouting? Load();
    void Save(SavedBetaRouting value);
    void Clear();
}
