namespace ObteVio
{
    public class SolarEdgePanel { }
    public class SolarEdgeOptimizer { }
    public static class MpptBalanceAnalyzer { }
    public class HomerunRoutingConfig { }
    public class FixedL2AdoptionResult { }
    public class SolarEdgePdfConverter { }
}
