/*
 * Declares two private records nested in the account page, carrying results and boat details.
 */
namespace SyneVan;

public partial class AccountPage : ContentPage
{
    private sealed record SignInOutcome(string Message, bool Ok, bool Rebuild);

    private sealed record OwnedBoat(Guid Id, string Name, bool OnThisPhone, string Secret);
}
