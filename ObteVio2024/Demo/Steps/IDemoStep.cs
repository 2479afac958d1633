/*
 * Contract for one demo step: display text, the command name and button settings, plus hooks for
 * entering, the primary and secondary actions, validation, error text and leaving. BaseStep
 * supplies defaults for every member except the number, name, title and explanation.
 */
using System.Threading.Tasks;

namespace ObteVio.Demo.Steps
{
    public interface IDemoStep
    {
        int StepNumber { get; }
        string StepName { get; }
        string Title { get; }
        string Explanation { get; }
        string DetailedHelp { get; }
        string CommandToExecute { get; }
        bool CanSkip { get; }
        bool RequiresValidation { get; }
        string PrimaryButtonLabel { get; }
        string SecondaryButtonLabel { get; }
        bool ShowSecondaryButton { get; }

        void OnStepEntered(DemoState state);
        Task<bool> ExecutePrimaryAction(DemoState state);
        Task<bool> ExecuteSecondaryAction(DemoState state);
        bool Validate(DemoState state);
        string GetErrorMessage(DemoState state);
        bool OutputAlreadyExists(DemoState state);
        void OnStepExited(DemoState state);
    }
}
