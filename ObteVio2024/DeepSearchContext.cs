/*
 * Holds the state of one deep search session: the initial solved JSON, a drawing name and one
 * DeepSearchJob per job, whose ImprovedResult and IsComplete the two computed properties
 * summarize.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public class DeepSearchJob
    {
        public string JobId { get; set; }
        public double InitialScore { get; set; }
        public int InitialStringCount { get; set; }
        public DeepSearchResult ImprovedResult { get; set; }
        public bool IsComplete { get; set; }
        /// <summary>
        /// True when the user has accepted this job's improvement via the deep-search dialog.
        /// </summary>
        public bool Accepted { get; set; }
    }

    public class DeepSearchContext
    {
        public System.Collections.Generic.List<string> InitialSolvedJsons { get; set; }
        public string DrawingName { get; set; }

        public System.Collections.Generic.List<DeepSearchJob> Jobs { get; set; } = new System.Collections.Generic.List<DeepSearchJob>();

        public int ImprovedCount => Jobs.Count(j => j.ImprovedResult != null);
        /// <summary>
        /// All is true for an empty list, so a context with no jobs counts as complete.
        /// </summary>
        public bool AllComplete  => Jobs.All(j => j.IsComplete);
    }
}
