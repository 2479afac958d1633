/*
 * Contract for a V3 demo module: descriptive text, its steps, availability per track, prerequisite
 * and invalidation lists by module ID, and hooks run at start, at completion and around each step
 * by index. Also declares the step type enum.
 */
using System.Collections.Generic;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    public enum DemoStepType
    {
        Action,
        InfoOnly,
        Optional
    }

    public interface IDemoModule
    {
        string ModuleId { get; }
        string Title { get; }
        string SectionName { get; }
        string Icon { get; }
        string ConceptSummary { get; }
        string ConceptExplanation { get; }
        string RealWorldContext { get; }
        int EstimatedMinutes { get; }
        List<IDemoStep> Steps { get; }
        int TotalSteps { get; }

        /// <summary>
        /// Takes the V1 DemoTrack enum, so module availability is decided per track.
        /// </summary>
        bool IsAvailable(DemoTrack track);

        List<string> HardPrerequisiteIds { get; }
        List<string> SoftPrerequisiteIds { get; }
        List<string> InvalidatesModuleIds { get; }

        void OnModuleStarted(DemoStateV3 state);
        ModuleCompletionData OnModuleCompleted(DemoStateV3 state);
        DrawingAction GetPreStepDrawingAction(int stepIndex);
        DrawingAction GetPostStepDrawingAction(int stepIndex);
    }
}
