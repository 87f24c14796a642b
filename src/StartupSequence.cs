/*
 * Runs startup as named stages and records where it stopped. Run clears Ready, then performs the
 * dependency check and initialization, and sets Ready only when both return. On an exception, it
 * logs the original error with the current stage, then runs cleanup and reports separately when
 * cleanup throws or returns false.
 */
using System;

namespace PelteNo;

internal sealed class StartupSequence
{
    private readonly Action<string> _error;
    internal string Stage { get; private set; } = "dependency health check";
    internal bool Ready { get; private set; }

    internal StartupSequence(Action<string> error) => _error = error;

    internal void Step(string stage, Action action)
    {
        // Stage is set before the action runs, so an exception from the action is reported under
        // this stage name.
        Stage = stage;
        action();
    }

    internal void Stop() => Ready = false;

    /// <summary>
    /// Runs a check that cannot alter startup or IsReady state.  A failure is
    /// reported with its stage while mandatory startup continues.
    /// </summary>
    internal bool TryOptionalCheck(string stage, Action check, Action<string> warning)
    {
        // The earlier stage is restored in finally, so an optional check never changes the stage
        // that later failures report, and it never touches Ready.
        var originalStage = Stage;
        try
        {
            Step(stage, check);
            return true;
        }
        catch (Exception ex)
        {
            warning("Optional check failed during " + Stage +
                ". Required CraftyBoxes initialization will continue. " +
                "Build Camera compatibility is not validated; this add-on has neither repaired nor disabled that camera. " +
                "Keep a working compatible camera copy, or disable the incompatible camera in your mod manager. " +
                "Original optional-check exception:\n" + ex);
            return false;
        }
        finally
        {
            Stage = originalStage;
        }
    }

    internal bool Run(Action checkDependency, Action initialize, Func<bool> cleanup)
    {
        Ready = false;
        try
        {
            Step("dependency health check", checkDependency);
            // initialize gets no Step of its own, so its failures report whatever stage it last
            // set, or the dependency check's name if it set none.
            initialize();
            Ready = true;
            Stage = "ready";
            return true;
        }
        catch (Exception ex)
        {
            _error("Add-on startup stopped during " + Stage + ". ORIGINAL EXCEPTION:\n" + ex);
            var cleaned = false;
            try
            {
                cleaned = cleanup();
            }
            catch (Exception cleanupException)
            {
                _error("Separate cleanup failure; the original exception is above:\n" + cleanupException);
            }
            if (!cleaned)
            {
                _error("Cleanup could not be verified. The add-on is inactive; partial hooks may remain. Restart before playing.");
            }
            return false;
        }
    }
}
