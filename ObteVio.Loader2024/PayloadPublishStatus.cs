/*
 * Three publish outcomes, each member given an explicit numeric value.
 */
namespace ObteVio {
    internal enum PayloadPublishStatus {
        Published = 0,
        AlreadyPresent = 1,
        Failed = 2,
    }
}
