using Calmenex.PublicApi;
namespace Calmenex.Account;
public static class AccountRuntime
{
    public static AccountSession Create() => new(new PublicApiClient(new ApiConfiguration("prod", "api.service.example")));
}
