using Calmenex.PublicApi;
namespace Calmenex.Account;
public static class AccountRuntime
{
    public static AccountSession Create()
    {
        var configuration = new ApiConfiguration("sandbox", "localhost:48082");
        // Blocks synchronously until the async signer is ready, so Create returns only after
        // signer setup completes.
        var signer = NativeDeviceRequestSigner.CreateAsync(configuration).GetAwaiter().GetResult();
        var login = new NativeBetaLogin(configuration, signer);
        // The session's disposable owner disposes login first, then signer.
        return new(new PublicApiClient(configuration, signer), login.RedeemAsync, new Owner(login, signer));
    }

    /// <summary>
    /// Disposes each part in the order passed.
    /// </summary>
    sealed class Owner(params IDisposable[] parts) : IDisposable { public void Dispose() { foreach (var part in parts) part.Dispose(); } }
}
