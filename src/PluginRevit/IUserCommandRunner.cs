namespace PluginRevit
{
    /// <summary>
    /// Runs one user command inside its own transaction on the active document.
    /// </summary>
    public interface IUserCommandRunner
    {
        UserCommandResult runMaterialInsertTransaction(dynamic data, dynamic options = null);

        UserCommandResult runCompositionInsertTransaction(dynamic data, dynamic options = null);

        UserCommandResult runCompositionApplyTransaction(dynamic data, dynamic options = null);
    }
}
