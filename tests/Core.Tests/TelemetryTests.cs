/*
 * Tests for the static Telemetry facade, run against a Recorder that turns each ITelemetry call
 * into one log line so the tests can compare exactly what reached the backend. Each test installs
 * a fresh Recorder and clears CurrentCommand, because both are static and would otherwise carry
 * over between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Test1.Telemetry;
using Xunit;

namespace ObteVio.Tests
{
    public class TelemetryTests
    {
        /// <summary>
        /// Each log line is the call name and its text arguments, followed, when properties are
        /// passed, by a space and key=value pairs joined with commas in the dictionary's
        /// enumeration order.
        /// </summary>
        class Recorder : ITelemetry
        {
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// When set, every call throws before it logs anything, standing in for a backend that
            /// is down.
            /// </summary>
            public bool Fail;
            void Add(string call, Dictionary<string, string> p = null)
            {
                if (Fail) throw new InvalidOperationException("backend down");
                Log.Add(call + (p == null ? "" : " " + string.Join(",", p.Select(kv => kv.Key + "=" + kv.Value))));
            }
            public void TrackPageView(string pageName) => Add("page " + pageName);
            public void TrackPageView(string pageName, TimeSpan duration) => Add("page " + pageName);
            public void TrackEvent(string eventName) => Add("event " + eventName);
            public void TrackEvent(string eventName, Dictionary<string, string> properties) => Add("event " + eventName, properties);
            public void TrackExeption(Exception ex) => Add("exception " + ex.Message);
            public void TrackException(Exception ex, string context) => Add("exception " + ex.Message + " " + context);
            public void TrackException(Exception ex, string context, Dictionary<string, string> properties) => Add("exception " + ex.Message + " " + context, properties);
            public void TrackError(string errorMessage, string context) => Add("error " + errorMessage + " " + context);
            public void TrackError(string errorMessage, string context, Dictionary<string, string> properties) => Add("error " + errorMessage + " " + context, properties);
            public void Stop() => Add("stop");
            public void SetUser(string email, string userId = null) => Add("user " + email);
        }

        readonly Recorder rec = new Recorder();
        public TelemetryTests() { Telemetry.Instance = rec; Telemetry.CurrentCommand = null; }

        [Fact]
        public void Reports_reach_the_instance_tagged_with_the_running_command()
        {
            using (Telemetry.BeginCommandScope("BRANCH"))
            {
                Telemetry.TrackException(new Exception("boom"));
                Telemetry.TrackError("bad", "ctx");
            }
            Telemetry.TrackException(new Exception("later"));
            // The two spaces in the first line show a report with an empty context plus a
            // properties map holding the command. "exception later", with no trailing space, shows
            // that the report made outside the scope arrived with neither.
            Assert.Equal(new[] { "exception boom  command=BRANCH", "error bad ctx command=BRANCH", "exception later" }, rec.Log);
            Assert.Null(Telemetry.CurrentCommand);
        }

        [Fact]
        public void A_callers_command_wins_and_its_dictionary_is_left_alone()
        {
            Telemetry.CurrentCommand = "B";
            var props = new Dictionary<string, string> { ["command"] = "A" };
            var other = new Dictionary<string, string> { ["x"] = "1" };
            Telemetry.TrackError("bad", "ctx", props);
            Telemetry.TrackException(new Exception("boom"), "ctx", other);
            // The caller's own command=A wins over the current B, while the map that has no
            // command is logged with command=B added. Assert.Single then shows that the addition
            // went to a copy.
            Assert.Equal(new[] { "error bad ctx command=A", "exception boom ctx x=1,command=B" }, rec.Log);
            Assert.Single(other);
        }

        [Fact]
        public void A_scope_clears_only_its_own_command_and_only_once()
        {
            var outer = Telemetry.BeginCommandScope("A");
            var inner = Telemetry.BeginCommandScope("B");
            // Disposing the outer scope first leaves the inner scope's command in place, and a
            // scope disposed a second time does not clear a command it did not set.
            outer.Dispose();
            Assert.Equal("B", Telemetry.CurrentCommand);
            inner.Dispose();
            Assert.Null(Telemetry.CurrentCommand);
            var again = Telemetry.BeginCommandScope("C");
            again.Dispose();
            Telemetry.CurrentCommand = "C";
            again.Dispose();
            Assert.Equal("C", Telemetry.CurrentCommand);
        }

        [Fact]
        public void TrackExceptionNoThrow_swallows_a_failing_backend()
        {
            rec.Fail = true;
            Telemetry.TrackExceptionNoThrow(new Exception("boom"), "ctx");
            Assert.Throws<InvalidOperationException>(() => Telemetry.TrackException(new Exception("boom"), "ctx"));
        }
    }
}
