/*
 * Assignable layer-profile delegates whose defaults pass names through, report no active profile,
 * and treat every layer as in the profile.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    public static class LayerProfileHook
    {
        public static Func<Database, string, string> ResolveLayerName = (db, name) => name;
        public static Func<Database, bool> HasActiveProfile = _ => false;
        public static Func<Database, string, bool> IsLayerInActiveProfile = (_, _) => true;
    }
}
