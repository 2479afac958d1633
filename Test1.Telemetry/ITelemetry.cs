/*
 * Defines the sink that the static Telemetry facade forwards page views, events, exceptions,
 * errors and user identity to, once Instance is set.
 */
namespace Test1.Telemetry
{
    using System;
    using System.Collections.Generic;

    public interface ITelemetry
    {
        void TrackPageView(string pageName);
        void TrackPageView(string pageName, TimeSpan duration);
        
        void TrackEvent(string eventName);
        void TrackEvent(string eventName, Dictionary<string, string> properties);
        
        /// <summary>
        /// The facade uses this overload only while no current command is set, so no properties
        /// accompany it.
        /// </summary>
        void TrackExeption(Exception ex);
        void TrackException(Exception ex, string context);
        void TrackException(Exception ex, string context, Dictionary<string, string> properties);
        
        void TrackError(string errorMessage, string context);
        void TrackError(string errorMessage, string context, Dictionary<string, string> properties);

        void Stop();
        void SetUser(string email, string userId=null);
    }
}
