namespace DralaNix.Win.Core;

/// <summary>
/// Gates the developer tools and the login-free developer mode. False on every normal install;
/// nothing in the app turns it on, only a test may.
/// </summary>
public static class TestMachine
{
    public static bool IsTestMachine { get; set; }
}
