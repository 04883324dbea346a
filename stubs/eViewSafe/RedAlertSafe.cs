// Stand-in for pl.elmetix.eViewSafe, a library of the maker that is not part of this product.
// Only the one member the service calls exists, written from its call site
// (003 Worker.cs:395, before each sender launch). What the real library checks is not known: this
// stand-in writes the call to the console and returns. It does nothing else.
namespace pl.elmetix.eViewSafe;

public static class RedAlertSafe
{
    public static Task CheckAndApplyAsync(string source, bool force, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Console.WriteLine($"RedAlertSafe (stand-in): CheckAndApplyAsync source={source}, force={force}");
        return Task.CompletedTask;
    }
}
