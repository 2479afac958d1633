/*
 * Contract for a demo track: identity, drawing requirements, its list of steps with lookup by
 * number, start and completion hooks and drawing details; also declares the two SolarEdge
 * variants.
 */
using System.Collections.Generic;
using ObteVio.Demo.Steps;

namespace ObteVio.Demo.Tracks
{
    public interface IDemoTrack
    {
        DemoTrack TrackType { get; }
        string TrackName { get; }
        string Description { get; }
        string RequiredDrawingPath { get; }
        bool HasBuiltInDrawing { get; }
        bool RequiresAdditionalFiles { get; }
        string AdditionalFilesDescription { get; }
        List<IDemoStep> Steps { get; }
        int TotalSteps { get; }

        IDemoStep GetStep(int stepNumber);
        void OnTrackStarted(DemoState state);
        void OnTrackCompleted(DemoState state);
        DemoDrawingInfo GetDrawingInfo();
    }

    public enum SolarEdgeVariant
    {
        OneToOne,
        TwoToOne
    }
}
