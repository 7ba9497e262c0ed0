/*
 * The step ScriptKeeper.Tick returns on each page check.
 */
namespace FullQueue.Core
{
    // What the page script check does next: nothing yet, a probe for the
    // script, or sending the script itself.
    public enum ScriptStep
    {
        Wait,
        Probe,
        Install,
    }
}
