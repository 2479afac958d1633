namespace ObteVio.ScriptHost;

/// <summary>The sole global exposed to a tool script — the typed context object. Tools reach everything through it.</summary>
public class ToolGlobals
{
    /// <summary>
    /// The script sees this field as its only global, so anything a tool may use has to be
    /// reachable through this context.
    /// </summary>
    public IToolContext Ctx;
}
