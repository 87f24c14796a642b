namespace PelteNo;

/// <summary>
/// Per thread: whether a machine or an infrastructure call is in progress. Nested calls are counted,
/// so only the outermost exit leaves the context.
/// </summary>
internal static class WelteraCallContext
{
    [System.ThreadStatic] private static int _machine;
    [System.ThreadStatic] private static int _infrastructure;

    internal static bool InMachine => _machine > 0;

    /// <summary>The outermost machine call starts with no removal recorded.</summary>
    internal static void EnterMachine()
    {
        if (_machine++ == 0)
        {
            MachineTransferMetadata.Clear();
        }
    }

    internal static void ExitMachine() => _machine--;

    internal static void EnterInfrastructure() => _infrastructure++;

    internal static void ExitInfrastructure() => _infrastructure--;

    /// <summary>
    /// Containers are read for a single ingredient only outside machine and infrastructure calls, and
    /// only while the base mod does not prevent pulling.
    /// </summary>
    internal static bool SingleIngredientPullingAllowed() =>
        _machine == 0 && _infrastructure == 0 && !WelteraRuntimeBridge.PullingIsPrevented();
}
