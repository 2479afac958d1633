namespace ObteVio {
    // Outcome of an auth operation. Display-agnostic: callers decide how
    // to surface Error based on their own UI model.
    public class AuthResult {
        /// <summary>
        /// False with Error set on failure; UserEmail is only meaningful when Success is true.
        /// </summary>
        public bool Success { get; set; }
        public string Error { get; set; }
        public string UserEmail { get; set; }
    }
}
