/*
 * Says whether a loaded payload lies under the user root or elsewhere.
 */
namespace ObteVio {
    internal enum PayloadOrigin {
        Machine = 0,
        User = 1,
    }
}
