namespace ObteVio
{
    public class SolarEdgePanel { }
    public class SolarEdgeOptimizer { }
    public class SolarEdgePdfConverter { }
}
