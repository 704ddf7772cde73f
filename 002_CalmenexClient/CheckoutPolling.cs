/*
 * Polls an order's status through the supplied callback up to a fixed number of attempts, waiting
 * between attempts through an injectable delay (five seconds by default). It returns true only
 * after GRANTED is followed by a completed refresh, and false on CLOSED or when attempts run out.
 * Failed queries are reported and retried, while cancellation of the caller's token is rethrown
 * rather than reported.
 */
namespace Calmenex;

/// <summary>
/// 5 秒查单循环。查单失败不能被当成未付款（用户可能已扫码），
/// 只显示“等待确认”并继续；绝不暗示操作者再次付款。
/// </summary>
internal static class CheckoutPolling
{
    internal static async Task<bool> Run(
        Func<Task<string>> query, Func<Task> refresh,
        Action<string> report, CancellationToken cancellation,
        Func<CancellationToken, Task> delay = null, int attempts = 180)
    {
        delay ??= token => Task.Delay(TimeSpan.FromSeconds(5), token);
        // With the default 180 attempts there are 179 waits, about 895 seconds in total, because
        // no delay follows the last attempt.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var status = await query();
                // Checking again after the query means a result that arrives after cancellation is
                // neither acted on nor reported.
                cancellation.ThrowIfCancellationRequested();
                if (status == "GRANTED")
                {
                    // If refresh throws, the general catch reports a retry and the next query
                    // re-reads GRANTED and tries the refresh again.
                    await refresh();
                    cancellation.ThrowIfCancellationRequested();
                    report("已确认付款，使用天数已刷新。");
                    return true;
                }
                if (status == "CLOSED")
                {
                    report("订单已关闭，请返回套餐页。");
                    return false;
                }
                report("等待扫码付款，正在自动查单……");
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // An OperationCanceledException from a query timeout, with the caller's token not
                // cancelled, lands here and counts as an ordinary failed attempt.
                cancellation.ThrowIfCancellationRequested();
                report("暂未取得确认结果，正在重试查单。请勿重复付款。");
            }
            if (attempt + 1 < attempts)
                await delay(cancellation);
        }
        report("自动查单已暂停。若已付款，请点击继续查单，不要重复付款。");
        return false;
    }
}
